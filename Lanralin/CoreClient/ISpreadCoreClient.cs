/*
 * Contracts for spreadsheet data: ISpreadCoreClient answers function calls made from cells,
 * holders report their loaded file and activity, and suppliers gather SpreadFuncInfo requests with
 * their results in ReqData. FillRequest returns an IDataIndexRange, the same type OnDataReceived
 * takes back along with the requests and their data.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

using Lanralin.Core;
using FensaVio;

namespace Lanralin.CoreClient
{
    public interface ISpreadCoreClient
    {
        object GetSpreadSheetData(string func, string cellContext, string[] args);

        GetSpreadDataHelper SpreadHelper { get; }

        void ForceGettingSpreadDataNow();
    }

    public interface ISpreadFuncsExcuterHolder
    {
        string LoadedFileName { get; set; }
        bool ActiveStatus { get; }

        void SpreadDataUpdated();
    }

    public interface IDataIndexRange
    {
        int Start { get; set; }

        int End { get; set; }

        bool IsEmpty { get; }
    }

    public interface ISpreadDataSupplier
    {
        ISpreadFuncsExcuterHolder SpreadHolder { get; }
        DateTime LastFullReqTime { get; }
        bool IsActive { get; }
        int MinRecalcNum { get; }
        int NArivedNum { get; }

        /// <summary>
        /// A ConcurrentDictionary, so it can be read and written from several threads without extra
        /// locking.
        /// </summary>
        ConcurrentDictionary<SpreadFuncInfo, SpreadResult> ReqData { get; }

        bool ReqDataPartFill { get; }

        IDataIndexRange FillRequest(List<SpreadFuncInfo> reqs, int max);
        void AfterRecalc();

        int RequestCount { get; }

        void OnDataReceived(SpreadFuncInfo[] reqs, object[] data, IDataIndexRange idxRange);
    }
}
