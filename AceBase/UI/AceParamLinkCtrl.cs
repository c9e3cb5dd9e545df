using System.Drawing.Design;

using Lanralin.Core;

using Solvelin.Ace.Util;


namespace Solvelin.Ace.UI
{
    // class which represents a AceParamLinkCtrl instance
    public abstract class AceParamLinkCtrl : AceParamCtrlBase, IChoosableControl
    {
        /// <summary>
        /// Derived controls apply the given draw style to the link they show.
        /// </summary>
        public abstract void SetLinkDrawStyle(DrawStyle style);

        /// <summary>
        /// Receives the data picked in a chooser; previous and new data are both passed so an
        /// implementation can compare them.
        /// </summary>
        public abstract bool SetChooserData(ChooserBase chooser, object previousData, object newData);

        /// <summary>Examines whether this particular chooser was intended to be used with this control instance</summary>
        /// <returns>true if the examination is positive</returns>
        public abstract bool ExamineSetChooserData(ChooserBase chooser, object previousData, object newData);


        protected AceParamLinkCtrl()
        {
        }

        public AceParamLinkCtrl(AlertParameter param) : base(param)
        {
            // Link controls do not report a value change during validation; the base class flag is
            // cleared here after the base constructor has run.
            m_ValChgOnValidate = false;
        }

    }
}
