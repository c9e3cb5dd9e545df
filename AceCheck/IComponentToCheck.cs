using System;

namespace AceCheck
{
    public enum CheckResult
    {
        /// <summary>
        /// Numeric values are fixed because they may be used as exit codes.
        /// </summary>
        Fail = 0,
        Pass = 1,
        Warning = 2
    }

    /// <summary>
    /// Interface to component.
    /// </summary>
    public interface IComponentToCheck
    {
        /// <summary>
        /// Do the check.
        /// </summary>
        CheckResult RunCheck();

        /// <summary>
        /// Component title.
        /// </summary>
        String Component { get; }
        
        /// <summary>
        /// What is the expected. Used for presentation.
        /// </summary>
        Object Required { get; }

        /// <summary>
        /// Output of the check. Used for presentation.
        /// </summary>
        Object Found { get; }

        /// <summary>
        /// Should we ignore the results of this component.
        /// </summary>
        bool Ignore { get; }

        /// <summary>
        /// Should we display an alert if the result is fail.
        /// </summary>
        bool IsCritical { get; }
    }
}
