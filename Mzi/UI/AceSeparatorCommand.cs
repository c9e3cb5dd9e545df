/*
 * Provides one shared separator instance; the protected constructor stops outside code from
 * creating others. IsSeparator is a type test, so it also accepts instances of any subclass.
 */
namespace Solvelin.Ace.UI
{
	public class AceSeparatorCommand : AceSimpleCommand
	{
        private static readonly AceSeparatorCommand m_Instance = new AceSeparatorCommand();
        protected AceSeparatorCommand():base(){}
        public static AceSeparatorCommand Instance
        {
			get {return m_Instance;}
        }
        
        public static bool IsSeparator(ICommand command)
        {
            return (command as AceSeparatorCommand) != null;
        }
	}
}
