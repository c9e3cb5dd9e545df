using System;
using Solvelin.Ace.Util;
using Lanralin;
using System.Drawing;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Returns the values that are specific to a MessageType
    /// </summary>
    public class AceMessageTypeProperties
    {
        /// <summary>
        /// Get the image representing an Ace Message Type
        /// </summary>
        /// <param name="aceMessageTypeValue">enum value of type Solvelin.Ace.UI.SystemMessage.AceMessageType</param>
        public static Image GetImage(object aceMessageTypeValue)
        {
            return Solvelin.Ace.Util.Reflection.GetEnumValueImage(aceMessageTypeValue);
        }


        /// <summary>
        /// Get a normalized Caption for an Ace Message Type
        /// </summary>
        /// <param name="aceMessageTypeValue">enum value of type Solvelin.Ace.UI.SystemMessage.AceMessageType</param>
        public static string GetCaption(object aceMessageTypeValue)
        {
            return Solvelin.Ace.Util.Reflection.GetEnumValueDisplayName(aceMessageTypeValue);
        }


        /// <summary>
        /// Get a normalized Description for an Ace Message Type
        /// </summary>
        /// <param name="aceMessageTypeValue">enum value of type Solvelin.Ace.UI.SystemMessage.AceMessageType</param>
        public static string GetDescription(object aceMessageTypeValue)
        {
            return Solvelin.Ace.Util.Reflection.GetEnumValueDescription(aceMessageTypeValue);
        }

        private static Control CreateControl(Type type)
        {
            // A null type returns null without logging or publishing anything.
            if (type == null) { return null; }

            Control c = null;

            try
            {
                #region Activator.CreateInstance(type)
                // Activator.CreateInstance needs a public parameterless constructor; a type that
                // is not a Control yields null through "as" rather than an exception.
                c = Activator.CreateInstance(type) as Control;
                #endregion
            }
            catch(Exception ex)
            {
                string innerExMsg = ex.Message;

                // Constructor failures arrive wrapped in a TargetInvocationException, so the inner
                // message is preferred when it has text.
                if(ex.InnerException != null && !string.IsNullOrEmpty(ex.InnerException.Message))
                {
                    innerExMsg = ex.InnerException.Message;
                }

                Logger.WriteInfo("Failed to initialize control {0}. {1}", type.Name, innerExMsg);
                // The Hebrew prefix is user-facing text shown before the type name in the
                // published error.
                string msg = string.Format("{0} - {1}", "שגיאה ביצירה של", type.Name);
                
                #region Log and message
                string exMsg = AceLogger.WriteException(ex);
                // The error is both logged and shown to the user, and the method then returns null
                // instead of rethrowing.
                SystemMessage.PublishError(ex.Source, msg, exMsg);
                #endregion

                return null;
            }

            return c;
        }

    }
}
