/*
 * Carries one message kind with optional info and data, stamped with a revision from a
 * process-wide counter.
 */
namespace Solvelin.Ace.UI
{
  [System.Diagnostics.DebuggerDisplay("JSMessage: {Kind}, {Info}")]
  public class JSMessage
  {
    static long revision;

    public long Revision;
    public string Kind;
    public string Info;
    public object Data;
    public JSMessage(string kind, string info = null, object data = null)
    {
      // The atomic increment makes revisions unique and rising across threads, starting at 1 for
      // the first message.
      Revision = System.Threading.Interlocked.Add(ref revision, 1);
      Kind = kind;
      Info = info;
      Data = data;
    }
  }
}
