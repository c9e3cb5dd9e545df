/*
 * WCF proxy for the historical-data service. Each method forwards sid and its other arguments to
 * the same-named operation on the ClientBase Channel and returns the result without handling
 * exceptions. The methods come in groups: a plain call and a Timeout variant with identical
 * parameters, X variants returning HistDataResponseX, and Multi variants that take one
 * MultiHistDataRequest batch instead of a single seccode, date range, kind, cycle and stage.
 */
using Lanralin.Core;
using System;
using System.Data.SqlClient;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Lanralin.CoreClient.Services
{
    public class LanralinHistService : ClientBase<ILanralinHistService>, ILanralinHistService
    {
       public LanralinHistService(System.ServiceModel.Channels.Binding binding,
            System.ServiceModel.EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }  

       public HistDataResponse GetHistData(string sid, string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt)
       {
           return this.Channel.GetHistData(sid, seccode, datakind, cycle, tradestage, startdt, enddt);
       }
       public HistDataResponse GetHistDataTimeout(string sid, string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt)
       {
           return this.Channel.GetHistDataTimeout(sid, seccode, datakind, cycle, tradestage, startdt, enddt);
       }

       /// <summary>
       /// The X methods take the same arguments as their plain counterparts and differ only in the
       /// response type.
       /// </summary>
       public HistDataResponseX GetHistDataX(string sid, string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt)
       {
           return this.Channel.GetHistDataX(sid, seccode, datakind, cycle, tradestage, startdt, enddt);
       }

       public HistDataResponseX GetHistDataTimeoutX(string sid, string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt)
       {
           return this.Channel.GetHistDataTimeoutX(sid, seccode, datakind, cycle, tradestage, startdt, enddt);
       }

       /// <summary>
       /// Takes a single date instead of a range and returns a string.
       /// </summary>
       public string GetKnownRate(string sid, string seccode, DateTime date)
       {
           return this.Channel.GetKnownRate(sid, seccode, date);
       }

       /// <summary>
       /// The same MultiHistDataRequest type feeds three batch calls: plain, X and aggregated
       /// trades.
       /// </summary>
       public Core.MultiHistDataResponse MultiGetHistData(string sid, Core.MultiHistDataRequest requests)
       {
           return this.Channel.MultiGetHistData(sid, requests);

       }

       public Core.MultiHistDataResponseX MultiGetHistDataX(string sid, Core.MultiHistDataRequest requests)
       {
           return this.Channel.MultiGetHistDataX(sid, requests);
       }

       public Core.AggTradesResponse GetAggTrades(string sid, string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt)
       {
           return this.Channel.GetAggTrades(sid, seccode, datakind, cycle, tradestage, startdt, enddt);
       }

       public Core.MultiAggTradesResponse MultiGetAggTrades(string sid, Core.MultiHistDataRequest requests)
       {
           return this.Channel.MultiGetAggTrades(sid, requests);
       }

       public string[] GetLanralinHistHelp(string sid)
       {
           return Channel.GetLanralinHistHelp(sid);
       }
    }
}
