/*
 * Stands in for a control that could not be created. On a hatched background it shows a dark red
 * message naming the failed control and the problem. The XML element it was loaded from is kept
 * and written back on save, so the failed control's saved settings are not lost; before any load,
 * saving returns null.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Xml;
using Trace = System.Diagnostics.Trace;

namespace Solvelin.Ace.UI
{
    [MziControl("Error Control", "Dummy Control indicating error", "",MziControlUsage.None)]
    [TypeConverter(typeof(MziControlTypeConverter))]
    [ObjectBrowserUsage(ObjectBrowserUsage.Never)]
    public class MziErrorControl : MziControlBase
    {
        #region Error Message

        public enum ProblemType
        {
            Unknown,
            NotFound,
            Constructor,
            Initialization
        }

        private ProblemType m_ProblemType = ProblemType.Unknown;
        private Label m_ProblemLabel;
        private string m_FailedControlName;
        private string m_Reason;
        private HatchBrush m_br = new HatchBrush(HatchStyle.LightDownwardDiagonal,Color.LightGray,Color.Gray);

        private XmlElement m_XmlElement = null;
        
        #endregion

        public MziErrorControl()
        {
            m_ProblemLabel = new Label();
            m_ProblemLabel.AutoSize = true;
            m_ProblemLabel.Location = new Point(10, 10);
            m_ProblemLabel.Anchor = (AnchorStyles.Left | AnchorStyles.Top);
            m_ProblemLabel.TextAlign = ContentAlignment.MiddleLeft;
            m_ProblemLabel.ForeColor = Color.DarkRed;
            m_ProblemLabel.BackColor = SystemColors.ControlLightLight;
            m_ProblemLabel.Font = new Font("Microsoft Sans Serif", 12.0F, FontStyle.Italic, GraphicsUnit.Point, 177);
            Controls.Add(m_ProblemLabel);                  
        }
        public override string ToString()
        {
            return "Error";
        }
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            e.Graphics.FillRectangle(m_br, ClientRectangle);
        }
        protected override void OnResize(EventArgs e)
        {
            // Recentres the label horizontally; its top stays at 10.
            m_ProblemLabel.Left = (Width - m_ProblemLabel.Width) / 2;
            base.OnResize(e);
        }

        /// <summary>
        /// Both accessors assert that the name is non-empty. Setting it does not rebuild the
        /// message, so assign it before Problem or Reason.
        /// </summary>
        public string FailedControlName
        {
            get
            {
                Trace.Assert(!string.IsNullOrEmpty(m_FailedControlName));
                return m_FailedControlName;
            }
            set
            {
                Trace.Assert(!string.IsNullOrEmpty(value));
                m_FailedControlName = value;
            }
        }      

        /// <summary>
        /// Rebuilds the label from the name, problem and reason. For example, name Chart, problem
        /// NotFound and an empty reason give two lines, the second reading Problem: Requested
        /// control was not found, DLL missing?. A non-empty reason adds a third Message line, and a
        /// missing name shows as Unknown.
        /// </summary>
        private void SetErrorText()
        {
            string s = string.Format("This control is here in place of {0}.",
                                     string.IsNullOrEmpty(m_FailedControlName) ? "Unknown" : m_FailedControlName);
            string prob = "\nProblem: ";
            switch (m_ProblemType)
            {
                case ProblemType.NotFound:
                    prob += "Requested control was not found, DLL missing?";
                    break;
                case ProblemType.Constructor:
                    prob += "Requested control failed on its creation (constructor)";
                    break;
                case ProblemType.Initialization:
                    prob += "Requested control failed on its initialization";
                    break;
                default:
                    prob += "Requested control failed for unknown reasons";
                    break;
            }
            if (!string.IsNullOrEmpty(m_Reason))
                prob += "\nMessage: " + m_Reason;
            m_ProblemLabel.Text = s + prob;
        }

        #region Problem  & Reason
        /// <summary>
        /// Each assignment rebuilds the label text.
        /// </summary>
        public ProblemType Problem
        {
            get { return m_ProblemType; }
            set
            {
                m_ProblemType = value;
                SetErrorText();
            }
        }     
   
        public string Reason
        {
            get { return m_Reason; }
            set
            {
                m_Reason = value;
                SetErrorText();
            }
        }
        #endregion

        public override XmlElement GetXmlElement(XmlDocument doc, SaveableOption saveableOption)
        {
            // Without a loaded element there is nothing to save.
            if (m_XmlElement == null)
                return null;
            return FensaVio.Misc.CopyXmlElement(m_XmlElement, doc);
        }
        public override void LoadFromElement(XmlElement xmlElement)
        {
            base.LoadFromElement(xmlElement);
            m_XmlElement = xmlElement;
        }
    }
}
