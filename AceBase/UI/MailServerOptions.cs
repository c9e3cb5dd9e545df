/*
 * Holds the mail server settings as a saveable object. Each property carries a localized category
 * and display name, a default value and an image for a property editor. Each setter ignores a
 * value equal to the current one. The e-mail address getter replaces the built-in placeholder with
 * an address formed from the current Windows user name.
 */
namespace Solvelin.Ace.UI {
    using System.ComponentModel;
    using System.Data;
    using System.Text;
    using System.Windows.Forms;
    using System.Drawing.Design;
    using Solvelin.Ace ;
    using Solvelin.Ace.Util ;
    using Lanralin ;

    [SaveAsElementAttribute]
    [AceObjectImage( "Solvelin.Ace.UI.Resources.server.png;Mzi" )]
    public class MailServerOptions : MziObject {
        
        /// <summary>
        /// The placeholder that EmailAdress replaces; it matches the field initializer and the
        /// DefaultValue attribute.
        /// </summary>
        const string defaultEmailAddress = "User@mail.example";

        /// <summary>
        /// The localized caption doubles as display text; Caption always returns it, and the
        /// Caption setter discards any value.
        /// </summary>
        public override string ToString (){
            return  Locale.GetString ("שרת דואר" ) ;
        }
        public override string Caption {
            get { return ToString(); }
            set { }
        }

        //-------------------------------------------------------------------------------------
        // props
        //-------------------------------------------------------------------------------------

        [GlobalizedCategory("Properties"), GlobalizedDisplayName("כתובת שרת")]
        [AceObjectImage( "Solvelin.Ace.UI.Resources.server.png;Mzi" )]
        [Saveable]
        [System.ComponentModel.DefaultValue("server.mail.example")]
        public string Address {
            get { return m_Address ; }
            set {
                if ( value == m_Address )
                    return;
                m_Address = value;
            }
        }
        string m_Address = "server.mail.example";

        string m_UserName ;

        [GlobalizedCategory("Properties"), GlobalizedDisplayName("שם משתמש")]
        [AceObjectImage( "Solvelin.Ace.UI.Resources.server.png;Mzi" )]
        [Saveable]
        [System.ComponentModel.DefaultValue("")]
        public string UserName {
            get { return m_UserName ; }
            set {
                if ( value == m_UserName )
                    return;
                m_UserName = value;
            }
        }

        string m_Password ;

        [GlobalizedCategory("Properties"), GlobalizedDisplayName("סיסמה")]
        [AceObjectImage( "Solvelin.Ace.UI.Resources.server.png;Mzi" )]
        [Saveable]
        [System.ComponentModel.DefaultValue("")]
        [PasswordPropertyText(true)]
        public string Password {
            get { return m_Password ; }
            set {
                if ( value == m_Password )
                    return;
                m_Password = value;
            }
        }

        string m_EmailAdress = "User@mail.example" ;

        [GlobalizedCategory("Properties"), GlobalizedDisplayName("כתובת דואר אלקטרוני")]
        [AceObjectImage( "Solvelin.Ace.UI.Resources.server.png;Mzi" )]
        [Saveable]
        [System.ComponentModel.DefaultValue("User@mail.example")]
        public string EmailAdress {
            get {
                if ( defaultEmailAddress == m_EmailAdress )
                    return SystemInformation.UserName + "@mail.example";
                else
                    return m_EmailAdress ;
            }
            set {
                if ( value == m_EmailAdress )
                    return;
                m_EmailAdress = value;
            }
        }
    }

}
