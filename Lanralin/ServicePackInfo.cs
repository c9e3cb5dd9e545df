/*
 * Plain data holder for a software service pack: its number, version range, restart setting and
 * info text.
 */
namespace Lanralin
{
  public class ServicePackInfo
  {
    public string Software { get; set; }

    public int Number { get; set; }

    public double FromVersion { get; set; }

    public double ToVersion { get; set; }

    public string Restart { get; set; }

    public string Info { get; set; }
  }
}
