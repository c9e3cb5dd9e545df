using Lanralin;

namespace Solvelin.Ace
{
  /// <summary>
  /// Thrown when a method is given null for a parameter that must have a value.
  /// </summary>
  public class AceNullParameterException : AceException
  {
    public AceNullParameterException(string parameterName)
      : base("Parameter '{0}' must not be null", parameterName)
    {
    }
  }
}
