namespace Lanralin.SpreadSheet
{
    /// <summary>
    /// An interface which is used by ACE (LanraLin sheet templates).
    /// Class that implement this interface, hold implementation
    /// of functions called by ACE.
    /// </summary>
    public interface ISpreadFuncsExecuter
    {
        /// <summary>
        /// Active item. Item that relevant to context where function
        /// called from.
        /// </summary>
        Lanralin.Core.Item ActiveItem { get; set;}
       
        /// <summary>
        /// Active context. Item's context from where function
        /// called from.
        /// </summary>
        Lanralin.Core.Context ActiveContext { get; set;}

        /// <summary>
        /// One of predefined value for Lavi "kind" of request. 
        /// This value is used as pseudo kind when "kind" is not 
        /// specified by lavi function or only one kind (Field value)
        /// is relevant.
        /// </summary>
        string UserPseudoKind { get; set;}

        /// <summary>
        /// Function called on beginning of recalculation.
        /// Usually used to reset cacne.
        /// </summary>
        void BeforeRecalc();

        /// <summary>
        /// Return data by Lavi query.
        /// </summary>
        /// <param name="func"> lavi function name (usually "LAVI")</param>
        /// <param name="cellContext"> location in Lavi file example: a1.a2.a3
        ///                            where a1..a3 are "Lavi lines" in format  kindname(name)
        /// </param>
        /// <param name="args"> value to insert insted THIS symbols in cellcontext</param>
        /// <returns>data from application</returns>
        object GetFuncData(string func, string cellContext, object[] args);

        /// <summary>
        /// Clear caches, reset all temp data.
        /// </summary>
        void ClearData();

        /// <summary>
        /// Get the last Lavi request when value is NA
        /// </summary>
        int NANum { get; }
    }
}
