using System;
using System.Xml;

using Solvelin.Ace.Util;

namespace Solvelin.Ace
{
  /// <summary>
  /// Creates saveable objects from the type names their XML elements carry.
  /// </summary>
  public static class AceObjectsCreator
  {
    /// <summary>
    /// The type of a full name, as written encoded into an element name or plain; null when no
    /// loaded assembly has it.
    /// </summary>
    public static Type GetType(string fullTypeName)
    {
      if (string.IsNullOrEmpty(fullTypeName))
        return null;
      return Reflection.TypeFromFullName(XmlConvert.DecodeName(fullTypeName));
    }

    /// <summary>
    /// A new instance made with the type's parameterless constructor, public or not; null, with a
    /// log line, when the type is unknown, not an IMziObject or cannot be created.
    /// </summary>
    public static IMziObject Create(string fullTypeName)
    {
      Type t = GetType(fullTypeName);
      if (t == null)
      {
        Lanralin.Logger.WriteInfo("AceObjectsCreator: unknown type {0}", fullTypeName);
        return null;
      }
      if (!typeof(IMziObject).IsAssignableFrom(t))
      {
        Lanralin.Logger.WriteInfo("AceObjectsCreator: {0} is not an IMziObject", t.FullName);
        return null;
      }
      try
      {
        return (IMziObject)Activator.CreateInstance(t, true);
      }
      catch (Exception ex)
      {
        Lanralin.AceLogger.WriteException(ex, "AceObjectsCreator: cannot create " + t.FullName);
        return null;
      }
    }
  }
}
