/*
 * A user control that lists the full name of each assembly loaded into the current application
 * domain, in a list box under a toolbar. The constructor builds the child controls and then fills
 * the list once, so the list is a snapshot taken when the control is created.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Solvelin.Ace.UI;
using Infragistics.Win;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Summary description for SysStatistic.
    /// </summary>
    [MziControlAttribute("מצב מערכת", "מצב מערכת", "", MziControlUsage.None)]
    [System.ComponentModel.TypeConverter(typeof(MziControlTypeConverter))]
    public class SysStatistic : MziControlBase
    {
        private System.ComponentModel.IContainer components;
        private AceToolBar aceToolBar1;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripLabel updcountLabel;
        private System.Windows.Forms.ListBox m_AssembliesList;

        public SysStatistic()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            // Must run after InitializeComponent, which creates m_AssembliesList; called before
            // it, the list would still be null.
            GetLoadedAssemlbies();
        }

        private void GetLoadedAssemlbies()
        {
            // Clearing first makes a repeated call replace the entries instead of appending
            // duplicates.
            m_AssembliesList.Items.Clear();
            // Only assemblies loaded at this moment appear; ones loaded later are not added.
            foreach (System.Reflection.Assembly a in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                string get_info = String.Format("{0}", a.FullName);
                
                this.m_AssembliesList.Items.Add(get_info);

            }


        }
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Contained components are released only on explicit disposal, not from a finalizer.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.aceToolBar1 = new Solvelin.Ace.UI.AceToolBar();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.updcountLabel = new System.Windows.Forms.ToolStripLabel();
            this.m_AssembliesList = new System.Windows.Forms.ListBox();
            this.aceToolBar1.SuspendLayout();
            this.SuspendLayout();
            // 
            // aceToolBar1
            // 
            this.aceToolBar1.Caption = "סרגל כלים לא ידוע";
            this.aceToolBar1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripSeparator1,
            this.updcountLabel});
            this.aceToolBar1.Location = new System.Drawing.Point(0, 0);
            this.aceToolBar1.Name = "aceToolBar1";
            this.aceToolBar1.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.aceToolBar1.Size = new System.Drawing.Size(510, 25);
            this.aceToolBar1.TabIndex = 2;
            this.aceToolBar1.Text = "aceToolBar1";
            this.aceToolBar1.ToolBarLocation = new System.Drawing.Point(0, 0);

            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
            // 
            // updcountLabel
            // 
            this.updcountLabel.Name = "updcountLabel";
            this.updcountLabel.Size = new System.Drawing.Size(0, 22);

            

            // 
            // m_AssembliesList
            // 
            this.m_AssembliesList.FormattingEnabled = true;
            this.m_AssembliesList.Location = new System.Drawing.Point(30, 55);
            this.m_AssembliesList.Name = "m_AssembliesList";
            this.m_AssembliesList.Size = new System.Drawing.Size(144, 186);
            this.m_AssembliesList.TabIndex = 3;
            this.Controls.Add(this.m_AssembliesList);
            // 
            // SysStat
            // 
            this.Controls.Add(this.aceToolBar1);
          
            this.Name = "SysStat";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.Size = new System.Drawing.Size(510, 291);
            this.aceToolBar1.ResumeLayout(false);
            this.aceToolBar1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
