/*
 * Hosts a RadioButtonsControl on a tool strip so the user can pick the value of an enum-typed
 * property on a FinancialReportControl, with one button per entry in the control's
 * AvailableReportSections. The constructor checks its inputs, builds the buttons through SetValues
 * and then wires events both ways. A button click writes the property through reflection, a
 * PropertyChanged event re-selects the matching button, and a change in available sections
 * rebuilds the list. Owner changes track the hosting AceToolBar, whose ParentChanged event
 * switches the button layout by docking edge. The item and its toolbar are shown only while the
 * section list is non-null.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;
using Lanralin.Core;

namespace Solvelin.Ace.UI
{
    public class AceToolStripReportSectionSelector : ToolStripControlHost
    {
        /// <summary>
        /// The same instance the base class hosts as Control, kept typed so the radio-button
        /// members can be reached without casting.
        /// </summary>
        private RadioButtonsControl m_RadioButtonsControl;
        private IMziControl m_AceControl;
        /// <summary>
        /// The enum property that is read and written on m_AceControl by reflection.
        /// </summary>
        private PropertyInfo m_PropertyInfo;

        /// <summary>
        /// The toolbar that currently owns this item, or null when the owner is not an AceToolBar;
        /// it is kept so that its ParentChanged handler can be detached later.
        /// </summary>
        private AceToolBar m_AceToolBar;

        public AceToolStripReportSectionSelector(IMziControl c, PropertyInfo pi)
            : base(new RadioButtonsControl())
        {
            m_AceControl = c;
            m_PropertyInfo = pi;

            // Checking for an enum up front means Enum.Parse in the selection handler can always
            // resolve button names against the property type.
            if (!pi.PropertyType.IsEnum)
            {
                throw new Lanralin.AceException("Given property is not of type enum");
            }

            if (!(c is FinancialReportControl))
            {
                throw new Lanralin.AceException("The given control is not ReportSectionControl");
            }
            this.m_RadioButtonsControl = (RadioButtonsControl)Control;
            // The buttons are built before any handler is subscribed, so the first selection made
            // inside SetValues does not reach m_RadioButtonsControl_SelectedRadioButtonChanged.
            SetValues();
            this.m_RadioButtonsControl.SelectedRadioButtonChanged += new EventHandler(m_RadioButtonsControl_SelectedRadioButtonChanged);
            this.m_AceControl.PropertyChanged += new EventHandler(m_AceControl_PropertyChanged);
            ((FinancialReportControl)this.m_AceControl).AvailableReportSectionsChanged += new EventHandler(AceToolStripReportSectionSelector_AvailableReportSectionsChanged);
            this.OwnerChanged += new EventHandler(HandleOwnerChanged);
        }

        private void AceToolStripReportSectionSelector_AvailableReportSectionsChanged(object sender, EventArgs e)
        {
            SetValues();
        }


        /// <summary>
        /// The selected button's Name must be a member name of the property's enum type; SetValues
        /// passes each section's ToString() as the second argument to AddRadioButton.
        /// </summary>
        private void m_RadioButtonsControl_SelectedRadioButtonChanged(object sender, EventArgs e)
        {
            object obj = Enum.Parse(this.m_PropertyInfo.PropertyType, this.m_RadioButtonsControl.SelectedRadioButton.Name);
            // The property is written only when the parsed value differs from the current one, so
            // clicking the button that is already selected sets nothing.
            if (!this.m_PropertyInfo.GetValue(this.m_AceControl, null).Equals(obj))
            {
                this.m_RadioButtonsControl.SelectRadioButton(obj.ToString());
                this.m_PropertyInfo.SetValue(this.m_AceControl, obj, null);
            }
        }

        private void HandleOwnerChanged(object sender, EventArgs e)
        {
            // A repeated notification for the same owner changes nothing, which avoids subscribing
            // to ParentChanged twice.
            if (Owner == m_AceToolBar)
            {
                return;
            }
            if (Owner == null)
            {
                this.m_AceToolBar.ParentChanged -= new EventHandler(m_AceToolBar_ParentChanged);
                this.m_AceToolBar = null;
            }
            else
            {
                // The as cast leaves m_AceToolBar null for any owner that is not an AceToolBar,
                // and in that case only the item's own visibility is updated.
                this.m_AceToolBar = Owner as AceToolBar;
                List<ReportSection> options = (this.m_AceControl as FinancialReportControl).AvailableReportSections;
                this.SetToolBarVisibility(options != null);
                if (m_AceToolBar != null)
                {
                    this.m_AceToolBar.ParentChanged += new EventHandler(m_AceToolBar_ParentChanged);
                }
            }
        }

        /// <summary>
        /// Hides the item and its owning toolbar together, so a toolbar is never left showing with
        /// no sections to choose from.
        /// </summary>
        private void SetToolBarVisibility(bool visible)
        {
            this.Visible = visible;
            if (m_AceToolBar != null)
            {
                m_AceToolBar.ToolBarVisible = visible;
            }
        }

        private void m_AceToolBar_ParentChanged(object sender, EventArgs e)
        {
            Edge edge = m_AceToolBar.Edge;
            // Top and bottom docking lay the buttons out in a row; every other edge stacks them in
            // a column.
            if (edge == Edge.Bottom || edge == Edge.Top)
            {
                this.m_RadioButtonsControl.Direction = Direction.Horizontal;
            }
            else
            {
                this.m_RadioButtonsControl.Direction = Direction.Vertical;
            }
        }

        private void m_AceControl_PropertyChanged(object sender, EventArgs e)
        {
            SetCurrentValue();
        }

        /// <summary>
        /// When AvailableReportSections is null, the existing buttons are kept and the item is
        /// hidden. An empty list clears every button but leaves the item visible. Otherwise the
        /// buttons are rebuilt inside a suspended layout, oriented by the parent's edge (Left or
        /// Right gives vertical, any other edge horizontal), and the current property value is
        /// selected again.
        /// </summary>
        private void SetValues()
        {
            List<ReportSection> options = (this.m_AceControl as FinancialReportControl).AvailableReportSections;
            if (options != null)
            {
                this.m_RadioButtonsControl.SuspendLayout();
                this.m_RadioButtonsControl.Clear();
                AceToolBar parent = this.Parent as AceToolBar;
                if (parent != null)
                {
                    Edge edge = parent.Edge;
                    if ((edge == Edge.Left) || (edge == Edge.Right))
                    {
                        this.m_RadioButtonsControl.Direction = Direction.Vertical;
                    }
                    else
                    {
                        this.m_RadioButtonsControl.Direction = Direction.Horizontal;
                    }
                }
                foreach (ReportSection section in options)
                {
                    string enumValueDisplayName = GetEnumValueDisplayName(section);
                    string tag = section.ToString();
                    this.m_RadioButtonsControl.AddRadioButton(enumValueDisplayName, tag);
                }
                this.m_RadioButtonsControl.ResumeLayout();
                this.SetCurrentValue();
            }
            SetToolBarVisibility(options != null);
        }


        private void SetCurrentValue()
        {
            object currentValue = this.m_PropertyInfo.GetValue(this.m_AceControl, null);
            this.m_RadioButtonsControl.SelectRadioButton(currentValue.ToString());
        }


        /// <summary>
        /// Looks up the first EnumDisplayNameAttribute on the enum field named by val. A member
        /// without that attribute gets an empty string, so its button has no visible label.
        /// </summary>
        private string GetEnumValueDisplayName(object val)
        {
            Type type = val.GetType();
            string name = Enum.GetName(type, val);
            object[] attributes = type.GetField(name).GetCustomAttributes(typeof(EnumDisplayNameAttribute), false);
            if (attributes.GetLength(0) == 0)
            {
                return "";
            }
            return ((EnumDisplayNameAttribute)attributes[0]).EnumDisplayName;
        }

        /// <summary>
        /// Sizes the host to whatever the hosted radio control prefers for the same constraint.
        /// </summary>
        public override Size GetPreferredSize(Size constrainingSize)
        {
            return this.m_RadioButtonsControl.GetPreferredSize(constrainingSize);
        }






    }
}
