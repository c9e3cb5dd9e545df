/*
 * Runs database queries for a signed-in session and returns the results as string tables, a scalar
 * value, column type info or a last-update time. Each entry point first resolves the session id
 * through the security manager and stops with that error if no token comes back or an error is
 * reported. Query also checks an optional permission prefix, requires a select statement, fills
 * symbol placeholders and can add per-row values fetched from the server; CreateResponse then
 * turns the table into strings.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Data;
using Lanralin.Collections;

namespace Lanralin.Core {
    /// <summary>
    /// One instance serves calls concurrently, so per-call state is kept in locals rather than
    /// fields.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    [ErrorHandlerBehavior(typeof(ServiceErrorHandler))]
    public class LanralinDBService : ILanralinDBService {
        public static readonly LanralinDBService Instance = new LanralinDBService();
        public const string Name = "Lanralin/Core/LanralinDB";
        internal Lanralin.Collections.DSi<WebGetAttribute> m_GetAttributes = new Lanralin.Collections.DSi<WebGetAttribute>();
        public LanralinDBService()
        {
			// The out assignment replaces the instance created by the field initializer.
			NorvaNoServer.CollectWebAttributes(typeof(ILanralinDBService), out m_GetAttributes);
        }

        public LanralinDBResponse Query(string sid, string db, string query, string symbol)
        {
            HttpSecurity.AllowCrossDomain();
            string error = String.Empty;
            LanralinDBResponse response = new LanralinDBResponse();
            var accountToken = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid,out error);
            // A session counts as valid only when a token exists and no error text was set.
            if (accountToken == null || !string.IsNullOrEmpty(error))
            {
                response.Error = error;
                return response;
            }

            if (query == null)
            {
                response.Error = "empty query";
                return response;
            }

            string permission = "";
            // The pattern lazily matches text up to the first '::', so 'Provident :: select ...'
            // yields the permission 'provident' and leaves the remainder as the query.
            if (query == (rx)@"^(.*?)::")
            {
                permission = rx.D1.Trim().FastToLower();
                query = rx.Post;
            }

            string provident = "provident";

            // A permission containing 'provident' is refused unless the session is also granted
            // 'pv'.
            if (permission.Contains(provident) &&
                !NorvaNoServer.Instance.AllowPermission(sid, "pv", false)) {
                response.Error = "no permission";
                return response;
            }

			// The select pattern is not anchored at the start, so text may come before 'select '.
			if (query != (rx_i)@"select\s.*$") {
                response.Error = "bad query";
                return response;
            }

            var parafields = rx.Pre;
            query = rx.D0;
            parafields = parafields.Trim();
            // Trimming first and dropping empty entries means ' , a,,b' becomes [' a', 'b'].
            var parafieldslist = parafields.Split(new []{','}, StringSplitOptions.RemoveEmptyEntries);

            if (symbol != null)
            {
                // Placeholders are filled only when a symbol is given; the issuer and ISIN lookups
                // are skipped when they return null or a core error, and an empty ISIN is skipped
                // too.
                query += (rx_i)@"\$seccode\b" / symbol;
                var issuerno = NorvaNoServer.Instance.GetData(accountToken.Id, symbol, "issuer_num", null);
                if (issuerno != null && !CoreResult.IsCoreError(issuerno))
                {
                    query += (rx_i)@"\$issuer\b" / issuerno.ToString();
                }
                var isin = NorvaNoServer.Instance.GetData(accountToken.Id, symbol, "isin", null);
                if (isin != null && !CoreResult.IsCoreError(isin) && isin.ToString() != "")
                {
                    query += (rx_i)@"\$isin\b" / isin.ToString();
                }
            }

            var queryresult = LanralinDbQueryExecuter.ExecuteQuery(db, query, out error, false);

            if (parafieldslist.Length > 0)
            {
                // A null result skips this block and is reported as an error by CreateResponse.
                if (queryresult != null && queryresult.Columns.Count > 0)
                {
                // Walking backwards and moving each new column to ordinal 1 keeps list order: for
                // [a, b], b goes to 1, then a goes to 1 and pushes b to 2.
                for (int i = parafieldslist.Length - 1; i >= 0; i--)
                {
                    var para = parafieldslist[i];
                    para -= (rx)@"^\s*\$([^\s]+)\s*$" / "$1";
                    var param = queryresult.Columns.Add(para);
                    foreach (DataRow row in queryresult.Rows)
                        {
                        string symbolname = null;
                        // The first column is taken as the symbol; a null or DBNull cell passes a
                        // null symbol to GetData.
                        if (row[0] != null && row[0] != DBNull.Value)
                        {
                            symbolname = row[0].ToString();
                            }
                        object parameter = NorvaNoServer.Instance.GetData(sid, symbolname, para, null);
                        row[param] = parameter;
                        }
                    param.SetOrdinal(1);
                    }
                }
            }

            return CreateResponse(queryresult, error);
        }

        public LanralinDBScalarResponse ExecuteScalar(string sid, string db, string query)
        {
            string error = String.Empty;
            LanralinDBScalarResponse response = new LanralinDBScalarResponse();
            var accountToken = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out error);
            if (accountToken == null || !string.IsNullOrEmpty(error))
            {
                response.Error = error;
                return response;
            }

            object scalar = LanralinDbQueryExecuter.ExecuteScalar(db, query, out error);
            response.Error = error;
            if (scalar != null)
            {
                response.value = scalar.ToString();
                // The value is always sent as text, so the reported type is always object.
                response.Type = typeof (object);
            }

            return response;
        }

		private LanralinDBResponse CreateResponse(DataTable result, string error) {
            var response = new LanralinDBResponse();
            if (result == null)
            {
                // The executor's error text is prefixed with '!ERROR!' so callers can tell it
                // apart from data.
                response.Error = "!ERROR!" + error;
                return response;
            }

            var resultObjects = result.Columns.OfType<DataColumn>().Select(x => x.ColumnName);
            // Field order follows the table's current column order, including any columns that
            // Query inserted.
            response.Fields = resultObjects.ToArray();
            foreach (DataRow row in result.Rows)
            {
                // DBNull cells become empty strings through ToString.
                var strArr = row.ItemArray.Select(x => x.ToString()).ToArray();
                response.Records.Add(strArr);
            }

            return response;
        }

        public LanralinDBQueryInfoResponse QueryFieldsInfo(string sid, string db, string query) {
            string error = String.Empty;
            LanralinDBQueryInfoResponse response = new LanralinDBQueryInfoResponse();
            var accountToken = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid,out error);
            if (accountToken == null || !string.IsNullOrEmpty(error))
            {
                response.Error = error;
                return response;
            }

            // The whole query is run just to read the column names and data types of its result.
            var result = LanralinDbQueryExecuter.ExecuteQuery(db, query, out error, false);

            if (result == null)
            {
                response.Error = "!ERROR!" + error;
                return response;
            }

            var info = result.Columns.OfType<DataColumn>().Select( x => new LanralinDBFieldInfo(x.ColumnName, x.DataType)).ToArray();
            response.FieldInfoList = info;
            return response;
        }

        public DateTime GetUpdateTime(string sid, string db)
        {
            string error = String.Empty;
            var accountToken = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid,out error);
            if (accountToken == null || !string.IsNullOrEmpty(error))
            {
                // An invalid session gives DateTime.MinValue instead of an error message.
                return DateTime.MinValue;
            }

            return LanralinDbQueryExecuter.GetLastUpdate(db);
        }
    }
}
