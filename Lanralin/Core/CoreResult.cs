/*
 * Defines the error and notification values that pass through the core either as objects or as
 * their string forms. Each nested CoreError subclass returns a fixed ErrorNum from 1 to 21 and,
 * except noerror, renders as !error!CODE!text. Each CoreNotify subclass renders as
 * !notify!CODE!text, apart from the two database kinds, which use !notify:name!db update. The
 * static readonly fields hold one shared instance per type, and building them when CoreResult is
 * initialized registers all 21 error numbers with CoreError, so GetCoreError can recreate any of
 * them. The Is helpers accept objects or strings and test strings by ordinal prefix.
 */
using System;
using System.Linq;

namespace Lanralin.Core
{
    public class CoreResult
    {
        /// <summary>
        /// A null value is reported as the NotAvailable text, "!error!N/A!Data is not available";
        /// anything else uses its own ToString, so an error object yields its !error! string.
        /// </summary>
        public static string ToString(object v)
        {
            if (v == null)
                v = CoreResult.NotAvailable;
            return v.ToString();
        }

        /// <summary>
        /// Every nested error class follows this pattern: ToString gives the text form, ErrorNum
        /// gives the registry key, and the implicit parameterless constructor is what GetCoreError
        /// invokes.
        /// </summary>
        public class nof : CoreError
        {
            public override string ToString()
            {
                return "!error!NOF!Suitable data provider not found";
            }

            /// <summary>
            /// CoreError registers the type under this number. A second subclass returning the same
            /// number makes its constructor throw, so a new error type needs a value not already
            /// used here, such as 22.
            /// </summary>
            public override byte ErrorNum { get { return 1; } }
        }

        public class nif : CoreError
        {
            public override string ToString()
            {
                return "!error!NIF!Provider has field but not item";
            }

            public override byte ErrorNum { get { return 2; } }
        }

        public class na : CoreError
        {
            /// <summary>
            /// CoreResult.ToString and Formatter.ToString substitute this error for a null value.
            /// </summary>
            public override string ToString()
            {
                return "!error!N/A!Data is not available";
            }

            public override byte ErrorNum { get { return 3; } }
        }

        public class nic : CoreError
        {
            /// <summary>
            /// IsNic recognizes this type, and also any string that starts with its !error!NIC!
            /// prefix.
            /// </summary>
            public override string ToString()
            {
                return "!error!NIC!Not In Cache";
            }

            public override byte ErrorNum { get { return 4; } }
        }

        public class invparams : CoreError
        {
            public override string ToString()
            {
                return "!error!ARG!Invalid parameters";
            }

            public override byte ErrorNum { get { return 5; } }
        }

        public class calcerror : CoreError
        {
            public override string ToString()
            {
                return "!error!CLC!Calculation error";
            }

            public override byte ErrorNum { get { return 6; } }
        }

        public class badval : CoreError
        {
            public override string ToString()
            {
                return "!error!#VALUE!Invalid Value";
            }

            public override byte ErrorNum { get { return 7; } }
        }

        public class noerror : CoreError
        {
            /// <summary>
            /// Renders as an empty string, so its text form fails IsCoreError while the object
            /// itself still passes the type test.
            /// </summary>
            public override string ToString()
            {
                return "";
            }

            public override byte ErrorNum { get { return 8; } }
        }

        public class dberror : CoreError
        {
            public override string ToString()
            {
                return "!error!dbe!Error on getting data from DataBase";
            }

            public override byte ErrorNum { get { return 9; } }
        }

        public class dbiderror : CoreError
        {
            public override string ToString()
            {
                return "!error!dbi!DataBase Invalid data";
            }

            public override byte ErrorNum { get { return 10; } }
        }

        public class dbinoferror : CoreError
        {
            public override string ToString()
            {
                return "!error!dbn!DataBase Not found item";
            }

            public override byte ErrorNum { get { return 11; } }
        }

        public class nofirerror : CoreError
        {
            public override string ToString()
            {
                return "!error!rng!No Data In Range";
            }

            public override byte ErrorNum { get { return 12; } }
        }

        public class NoValError : CoreError
        {
            public override string ToString()
            {
                return "!error!nov!No Value Error";
            }

            public override byte ErrorNum { get { return 13; } }
        }

        public class IrrelevantError : CoreError
        {
            public override string ToString()
            {
                return "!error!irt!Irrelevant Error";
            }

            public override byte ErrorNum { get { return 14; } }
        }

        public class timeouterror : CoreError
        {
            public override string ToString()
            {
                return "!error!tou!timeout";
            }

            public override byte ErrorNum { get { return 15; } }
        }

        public class badEval : CoreError
        {
            public override string ToString()
            {
                return "!error!evl!Condition evaluation error";
            }

            public override byte ErrorNum { get { return 16; } }
        }

        public class overflowErr : CoreError
        {
            public override string ToString()
            {
                return "!error!BIG!Overflow error";
            }

            public override byte ErrorNum { get { return 17; } }
        }

        public class internalErr : CoreError
        {
            public override string ToString()
            {
                return "!error!int!Internal error";
            }

            public override byte ErrorNum { get { return 18; } }
        }

        public class nanError : CoreError
        {
            public override string ToString()
            {
                return "!error!NaN!Not a Number";
            }

            public override byte ErrorNum { get { return 19; } }
        }

        /// <summary>
        /// Shares the dbe code with dberror, so the two string forms differ only in the trailing
        /// text.
        /// </summary>
        public class dbnullerror : CoreError
        {
            public override string ToString()
            {
                return "!error!dbe!DataBase Null Value";
            }

            public override byte ErrorNum { get { return 20; } }
        }

        public class cyclicerror : CoreError
        {
            public override string ToString()
            {
                return "!error!CYC!Cyclic Error";
            }

            public override byte ErrorNum { get { return 21; } }
        }

        /// <summary>
        /// True for any CoreError object or any string beginning with !error!, compared ordinally,
        /// so "!ERROR!" does not match; null is neither, so it gives false.
        /// </summary>
        public static bool IsCoreError(object v)
        {
            return (v is string && ((string)v).StartsWith("!error!", StringComparison.Ordinal)) ||
                   (v is CoreError);
        }

        /// <summary>
        /// The null check comes first. After it, a nic instance (including one made by
        /// GetCoreError) or a string with the !error!NIC! prefix counts.
        /// </summary>
        public static bool IsNic(object v)
        {
            return v != null && ((v is nic) || (v is string && ((string)v).StartsWith("!error!NIC!", StringComparison.Ordinal)));
        }


        /// <summary>
        /// One shared instance per error type, 21 in all, covering every number from 1 to 21;
        /// constructing them registers each type with CoreError. Their declaration order differs
        /// from ErrorNum order, which does not matter because registration is keyed by number.
        /// </summary>
        public static readonly nof NotFound = new nof();
        public static readonly nif NoItemFound = new nif();
        public static readonly na NotAvailable = new na();
        public static readonly nic NotInCache = new nic();
        public static readonly invparams InvalidParameters = new invparams();
        public static readonly calcerror CalcError = new calcerror();
        public static readonly internalErr InternalError = new internalErr();
        public static readonly nanError NaNError = new nanError();
        public static readonly dberror DBError = new dberror();
        public static readonly noerror NoError = new noerror();
        public static readonly dbiderror DBInvalidData = new dbiderror();
        public static readonly dbinoferror DBItemNotFound = new dbinoferror();
        public static readonly dbnullerror DBNullError = new dbnullerror();
        public static readonly nofirerror NotFoundInRange = new nofirerror();
        public static readonly timeouterror Timeout = new timeouterror();
        public static readonly overflowErr OverFlow = new overflowErr();
        public static readonly cyclicerror CyclicError = new cyclicerror();
        public static readonly badval InvalidValue = new badval();
        public static readonly badEval BadEval = new badEval();
        public static readonly NoValError NoValue = new NoValError();
        public static readonly IrrelevantError Irrelevant = new IrrelevantError();

        /// <summary>
        /// Only strings are tested, not CoreNotify objects. The prefix is !notify! with a bang, so
        /// the database form "!notify:aocdaycli!db update" returns false here.
        /// </summary>
        public static bool IsCoreNotify(object v)
        {
            return v is string && ((string)v).StartsWith("!notify!", StringComparison.Ordinal);
        }

        public class M2kDailyNotify : CoreNotify
        {
            /// <summary>
            /// Uses the DAY code, as CoreDailyFileNotify also does; only the trailing text tells
            /// them apart.
            /// </summary>
            public override string ToString()
            {
                return "!notify!DAY!M2k Daily changed";
            }
        }

        public class BranchesChangedNotify : CoreNotify
        {
            public override string ToString()
            {
                return "!notify!BRA!Branches changed";
            }
        }

        public class ItemListChangedNotify : CoreNotify
        {
            public override string ToString()
            {
                return "!notify!ITC!Itemlist changed";
            }
        }

        public class HierarchyChangedNotify : CoreNotify
        {
            public override string ToString()
            {
                return "!notify!HIR!Hierarchy changed";
            }
        }

        public class CoreDailyFileNotify : CoreNotify
        {
            public override string ToString()
            {
                return "!notify!DAY!Core Daily File changed";
            }
        }

        public class CoreRootDirNotify : CoreNotify
        {
            public override string ToString()
            {
                return "!notify!DIR!Core Root Dir changed";
            }
        }

        public class CoreSpFileNotify : CoreNotify
        {
            public override string ToString()
            {
                return "!notify!SP!Core Service Pack File";
            }
        }

        public class CsvFilesChangedNotify : CoreNotify
        {
            public override string ToString()
            {
                return "!notify!CSV!CSV Files changed";
            }
        }

        public class CoreNewTrateDayNotify : CoreNotify
        {
            public override string ToString()
            {
                return "!notify!NTD!New trade day";
            }
        }

        public class IsinLoadedNotify : CoreNotify
        {
            public override string ToString()
            {
                return "!notify!ISN!Isin codes loaded";
            }
        }

        /// <summary>
        /// Uses the "!notify:&lt;db&gt;!db update" form, the same one LanralinDbNotify builds, so
        /// TryGetDbName reads "aocdaycli" from it.
        /// </summary>
        public class AocdayDbNotify : CoreNotify
        {
            public override string ToString()
            {
                return "!notify:aocdaycli!db update";
            }
        }

        /// <summary>
        /// Unlike the other notifications, the database name is part of the text, so one type
        /// covers every database; the overridden ToString is just the "DB" case of
        /// ToString(string).
        /// </summary>
        public class LanralinDbNotify : CoreNotify
        {
            public override string ToString()
            {
                // With no name given, the database part is "DB", which gives "!notify:DB!db
                // update".
                return ToString("DB");
            }

            public string ToString(string dbname)
            {
                // A null name becomes empty, giving "!notify:!db update", which TryGetDbName still
                // accepts with an empty name.
                return string.Format("!notify:{0}!db update", dbname ?? "");
            }
            /// <summary>
            /// Checks if msg is db-notify
            /// </summary>
            public bool IsDbNotify(string msg)
            {
                // Looks only at the ending: any message ending in !db update matches, with no
                // check of the !notify: start, so it accepts strings that TryGetDbName rejects.
                if (string.IsNullOrEmpty(msg))
                    return false;
                return System.Text.RegularExpressions.Regex.IsMatch(msg, "!db update$");
            }

            /// <summary>
            /// Анализирует сообщение-нотификацию. Если это DB-нотификация, то
            /// dbname содержит имя базы данных.
            /// </summary>
            /// <param name="msg">входное сообщение</param>
            /// <param name="dbname">Имя БД, обновленной в сообщении</param>

            public bool TryGetDbName(string msg, out string dbname)
            {
                // dbname is null on every false return. The greedy group keeps everything between
                // !notify: and the final !db update, so "!notify:a!b!db update" yields "a!b" and
                // "!notify:aocdaycli!db update" yields "aocdaycli".
                dbname = null;
                if (string.IsNullOrEmpty(msg))
                    return false;
                var m = System.Text.RegularExpressions.Regex.Match(msg, "^!notify:(.*)!db update$");
                if (!m.Success)
                    return false;
                dbname = m.Groups[1].Value;
                return true;
            }

        }

        public class DbPrefetchNotify : CoreNotify
        {
            public override string ToString()
            {
                return "!notify!DBF!Db Prefetch";
            }
        }

        public class PermNotify : CoreNotify
        {
            public override string ToString()
            {
                return "!notify!PRM!Permission changed";
            }
        }
        /// <summary>
        /// One shared instance per notification type. IsDbNotify and TryGetDbName are instance
        /// methods, so callers need an instance such as lanralinDbNotify to reach them.
        /// </summary>
        public static readonly M2kDailyNotify m2kdailyNotify = new M2kDailyNotify();
        public static readonly BranchesChangedNotify branchesChangedNotify = new BranchesChangedNotify();
        public static readonly ItemListChangedNotify itemlistChangedNotify = new ItemListChangedNotify();
        public static readonly HierarchyChangedNotify hierChangedNotify = new HierarchyChangedNotify();
        public static readonly CoreDailyFileNotify coredailyFileNotify = new CoreDailyFileNotify();
        public static readonly CoreRootDirNotify coreRootDirNotify = new CoreRootDirNotify();
        public static readonly CoreSpFileNotify coreSpFileNotify = new CoreSpFileNotify();
        public static readonly CsvFilesChangedNotify csvFilesChangedNotify = new CsvFilesChangedNotify();
        public static readonly CoreNewTrateDayNotify newTradeDayNotify = new CoreNewTrateDayNotify();
        public static readonly IsinLoadedNotify isinLoadedNotify = new IsinLoadedNotify();
        public static readonly AocdayDbNotify aocdayDbNotify = new AocdayDbNotify();
        public static readonly LanralinDbNotify lanralinDbNotify = new LanralinDbNotify();
        public static readonly DbPrefetchNotify dbPrefetchNotify = new DbPrefetchNotify();
        public static readonly PermNotify permNotify = new PermNotify();
    }
}
