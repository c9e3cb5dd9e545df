/*
 * Holds process-wide static state (a server reference, the names of providers marked loaded, a
 * volatile prefetch flag) and a zip helper that logs its outcome. BondTaxModeConverter maps
 * strings to bond tax modes by checking fixed abbreviations first, then enum names by exact or
 * prefix match. TryConvertFromString falls back to reading the string as a tax percentage with
 * netto mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

using Lanralin;

namespace Lanralin.Core {
    public static class CoreBase {
        public static ICoreServer CoreServer;

        /// <summary>
        /// Keyed by the name GetName returns, so providers sharing a name count as one, and marking
        /// a name twice changes nothing.
        /// </summary>
        private static HashSet<string> loadedProviders = new HashSet<string>();
        public static bool IsProviderLoaded(string provider) {
            return loadedProviders.Contains(provider);
        }

        public static void SetProviderLoaded(ILanralinDataProvider provider) {
            loadedProviders.Add(provider.GetName());
        }

        /// <summary>
        /// Volatile so a value set on one thread is seen by reads on other threads without a lock.
        /// </summary>
        private static volatile bool m_IsLanralinDbProviderInPrefetch = false;
        public static bool IsLanralinDbProviderInPrefetch {
            get { return m_IsLanralinDbProviderInPrefetch; }
            set { m_IsLanralinDbProviderInPrefetch = value; }
        }

        public static void ExtractZip(string zipFile, string targetDir, IEnumerable<string> whiteList) {
            // The result is only logged; callers get no return value either way.
            var isOk = FensaVio.Misc.ExtractZip(zipFile, "none", targetDir, null, whiteList, true);
            Logger.WriteInfo("Extract {0} to {1}. ok={2}", zipFile, targetDir, isOk);
        }        
    }

    /// Lets you automatically convert between strings and bond taxmodes in Design Mode        
    public class BondTaxModeConverter : TypeConverter {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) {
            return sourceType == typeof(string);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) {
            if (value == null)
                return null;
            string s = value as string;
            if (s == null) {
                throw new AceException("Unexpected DeductKind");
            }
            if (s.Equals("n", StringComparison.OrdinalIgnoreCase) || s.Equals("neto", StringComparison.OrdinalIgnoreCase))
                return FinMath.Bond.TaxMode.netto;
            if (s.Equals("b", StringComparison.OrdinalIgnoreCase) || s.Equals("bruto", StringComparison.OrdinalIgnoreCase))
                return FinMath.Bond.TaxMode.bruto;
            if (s.Equals("rel", StringComparison.OrdinalIgnoreCase))
                return FinMath.Bond.TaxMode.withTaxRecovery;

            // Exact and prefix matches both return at once, so the first value in GetValues order
            // whose name starts with s wins, even if a later name equals s.
            var names = Enum.GetValues(typeof(FinMath.Bond.TaxMode));
            foreach (FinMath.Bond.TaxMode mode in names) {
                var name = Enum.GetName(typeof(FinMath.Bond.TaxMode), mode);
                if (name.Equals(s, StringComparison.OrdinalIgnoreCase)) {
                    return mode;
                }
                else if (name.StartsWith(s, StringComparison.OrdinalIgnoreCase)) {
                    return mode;
                }
            }
            // Returning null rather than throwing lets TryConvertFromString go on to try a number.
            return null;
        }

        public bool TryConvertFromString(string s, out double tax, out FinMath.Bond.TaxMode taxMode) {
            //
            // taxMode string mit prozentzahlen interpretieren
            //
            tax = double.NaN;
            // When a mode matches, tax stays NaN.
            taxMode = FinMath.Bond.TaxMode.bruto;
            if (!CanConvertFrom(typeof(string)))
                return false;

            // A mode match comes first, so "n" yields netto and is never read as a number.
            object objTaxMode = ConvertFromString(s);
            if (objTaxMode != null) {
                taxMode = (FinMath.Bond.TaxMode)objTaxMode;
                return true;
            }

            // If parsing fails, TryParse leaves tax at 0, not NaN. For example, "25" gives tax 25
            // with mode netto.
            if (double.TryParse(s, out tax)) {  // als prozentangabe interpretieren
                taxMode = FinMath.Bond.TaxMode.netto;
                return true;
            }
            return false;
        }
    }
}
