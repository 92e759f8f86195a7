/*
 * Defines shared singleton values for error and notification results, each a nested subclass of
 * CoreError or CoreNotify whose only behaviour is a fixed ToString text. Error texts follow the
 * pattern "!error!CODE!message" and notification texts "!notify!CODE!message", so a result can
 * travel either as the object or as its string and still be recognised. The static predicates test
 * for those prefixes or for the base types, and ToString(object) turns a missing value into the
 * not-available text.
 */
namespace Lanralin.Core {
    using System;
    public class CoreResult {
        /// <summary>
        /// Each field holds one shared instance per kind; the nested classes carry no state, so one
        /// instance of each is enough.
        /// </summary>
        public static readonly CoreResult.nof NotFound = new CoreResult.nof();

        public static readonly CoreResult.nif NoItemFound = new CoreResult.nif();

        public static readonly CoreResult.na NotAvailable = new CoreResult.na();

        public static readonly CoreResult.nic NotInCache = new CoreResult.nic();

        public static readonly CoreResult.invparams InvalidParameters = new CoreResult.invparams();

        public static readonly CoreResult.calcerror CalcError = new CoreResult.calcerror();

        public static readonly CoreResult.internalErr InternalError = new CoreResult.internalErr();

        public static readonly CoreResult.nanError NaNError = new CoreResult.nanError();

        public static readonly CoreResult.dberror DBError = new CoreResult.dberror();

        /// <summary>
        /// The NoError text is empty, so its string form fails the "!error!" prefix test, while the
        /// object itself still passes IsCoreError because noerror derives from CoreError.
        /// </summary>
        public static readonly CoreResult.noerror NoError = new CoreResult.noerror();

        public static readonly CoreResult.dbiderror DBInvalidData = new CoreResult.dbiderror();

        public static readonly CoreResult.dbinoferror DBItemNotFound = new CoreResult.dbinoferror();

        public static readonly CoreResult.nofirerror NotFoundInRange = new CoreResult.nofirerror();

        public static readonly CoreResult.timeouterror Timeout = new CoreResult.timeouterror();

        public static readonly CoreResult.overflowErr OverFlow = new CoreResult.overflowErr();

        public static readonly CoreResult.badval InvalidValue = new CoreResult.badval();

        public static readonly CoreResult.badEval BadEval = new CoreResult.badEval();

        public static readonly CoreResult.NoValError NoValue = new CoreResult.NoValError();

        public static readonly CoreResult.IrrelevantError Irrelevant = new CoreResult.IrrelevantError();

        /// <summary>
        /// The notification instances follow; unlike the errors, IsCoreNotify recognises them only
        /// after they are converted to strings.
        /// </summary>
        public static readonly CoreResult.M2kDailyNotify m2kdailyNotify = new CoreResult.M2kDailyNotify();

        public static readonly CoreResult.BranchesChangedNotify branchesChangedNotify = new CoreResult.BranchesChangedNotify();

        public static readonly CoreResult.CoreDailyFileNotify coredailyFileNotify = new CoreResult.CoreDailyFileNotify();

        public static readonly CoreResult.CsvFilesChangedNotify csvFilesChangedNotify = new CoreResult.CsvFilesChangedNotify();

        public static readonly CoreResult.CoreNewTrateDayNotify newTradeDayNotify = new CoreResult.CoreNewTrateDayNotify();

        public static readonly CoreResult.IsinLoadedNotify isinLoadedNotify = new CoreResult.IsinLoadedNotify();

        public static readonly CoreResult.NewAocdayDbNotify newAocdayDbNotify = new CoreResult.NewAocdayDbNotify();

        /// <summary>
        /// Null is replaced by the NotAvailable instance before conversion, so the result is the
        /// not-available error text rather than an exception; any other object uses its own
        /// ToString.
        /// </summary>
        public static string ToString(object v) {
            if (v == null) {
                v = NotAvailable;
            }
            return v.ToString();
        }

        /// <summary>
        /// True for a string starting with the error prefix, such as the text of NotInCache, or for
        /// any CoreError object; StartsWith here is case-sensitive.
        /// </summary>
        public static bool IsCoreError(object v) {
            return ((v is string) && ((string)v).StartsWith("!error!")) || (v is CoreError);
        }

        /// <summary>
        /// Accepts both forms of the not-in-cache result, the nic object or a string starting with
        /// "!error!NIC!"; null returns false.
        /// </summary>
        public static bool IsNic(object v) {
            return (v != null) && ((v is nic) || ((v is string) && ((string)v).StartsWith("!error!NIC!")));
        }

        /// <summary>
        /// Checks strings only, so a CoreNotify object such as newTradeDayNotify returns false
        /// until it is converted with ToString.
        /// </summary>
        public static bool IsCoreNotify(object v) {
            return ((v is string) && ((string)v).StartsWith("!notify!"));
        }

        /// <summary>
        /// Each nested class returns a constant whose second '!'-separated part is a short code,
        /// NOF here, and whose third part is the readable message.
        /// </summary>
        public class nof : CoreError {
            public override string ToString() {
                return "!error!NOF!Suitable data provider not found";
            }
        }

        public class nif : CoreError {
            public override string ToString() {
                return "!error!NIF!Provider has field but not item";
            }
        }

        public class na : CoreError {
            public override string ToString() {
                return "!error!N/A!Data is not available";
            }
        }

        public class nic : CoreError {
            public override string ToString() {
                return "!error!NIC!Not In Cache";
            }
        }

        public class invparams : CoreError {
            public override string ToString() {
                return "!error!ARG!Invalid parameters";
            }
        }

        public class calcerror : CoreError {
            public override string ToString() {
                return "!error!CLC!Calculation error";
            }
        }

        public class badval : CoreError {
            public override string ToString() {
                return "!error!#VALUE!Invalid Value";
            }
        }

        public class noerror : CoreError {
            public override string ToString() {
                return "";
            }
        }

        public class dberror : CoreError {
            public override string ToString() {
                return "!error!dbe!Error on getting data from DataBase";
            }
        }

        public class dbiderror : CoreError {
            public override string ToString() {
                return "!error!dbi!DataBase Invalid data";
            }
        }

        public class dbinoferror : CoreError {
            public override string ToString() {
                return "!error!dbn!DataBase Not found item";
            }
        }

        public class nofirerror : CoreError {
            public override string ToString() {
                return "!error!rng!No Data In Range";
            }
        }

        public class NoValError : CoreError {
            public override string ToString() {
                return "!error!nov!No Value Error";
            }
        }

        public class IrrelevantError : CoreError {
            public override string ToString() {
                return "!error!irt!Irrelevant Error";
            }
        }

        public class timeouterror : CoreError {
            public override string ToString() {
                return "!error!tou!timeout";
            }
        }

        public class badEval : CoreError {
            public override string ToString() {
                return "!error!evl!Condition evaluation error";
            }
        }

        public class overflowErr : CoreError {
            public override string ToString() {
                return "!error!BIG!Overflow error";
            }
        }

        public class internalErr : CoreError {
            public override string ToString() {
                return "!error!int!Internal error";
            }
        }

        public class nanError : CoreError {
            public override string ToString() {
                return "!error!NaN!Not a Number";
            }
        }

        /// <summary>
        /// Notification classes use the same layout with the "!notify!" prefix; two of them share
        /// the DAY code and differ only in their message text.
        /// </summary>
        public class M2kDailyNotify : CoreNotify {
            public override string ToString() {
                return "!notify!DAY!M2k Daily changed";
            }
        }

        public class BranchesChangedNotify : CoreNotify {
            public override string ToString() {
                return "!notify!BRA!Branches changed";
            }
        }

        public class CoreDailyFileNotify : CoreNotify {
            public override string ToString() {
                return "!notify!DAY!Core Daily File changed";
            }
        }

        public class CsvFilesChangedNotify : CoreNotify {
            public override string ToString() {
                return "!notify!CSV!CSV Files changed";
            }
        }

        public class CoreNewTrateDayNotify : CoreNotify {
            public override string ToString() {
                return "!notify!NTD!New trade day";
            }
        }

        public class IsinLoadedNotify : CoreNotify {
            public override string ToString() {
                return "!notify!ISN!Isin codes loaded";
            }
        }

        /// <summary>
        /// This text uses a longer lowercase code, and its message begins with a space, so
        /// splitting on '!' gives " db update" as the last part.
        /// </summary>
        public class NewAocdayDbNotify : CoreNotify {
            public override string ToString() {
                return "!notify!aocdaydb! db update";
            }
        }
    }
}
