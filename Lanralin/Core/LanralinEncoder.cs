/*
 * Hashes a string after prefixing it with a secret, and returns the SHA1 digest as uppercase hex.
 * A caller-supplied secret is used when one is given; otherwise the built-in m_Secret is used.
 * Null or empty input, and any exception during hashing, yield null rather than throwing.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace Lanralin.Core {
    public class LanralinEncoder {
        static string m_Secret = "ENCODER_SECRET_PLACEHOLDER";

        private LanralinEncoder() { }

        private static LanralinEncoder m_Instance;
        /// <summary>
        /// Created lazily on first access. All the public members below are static and do not need
        /// it.
        /// </summary>
        public static LanralinEncoder Instance {
            get {
                if (m_Instance == null) {
                    m_Instance = new LanralinEncoder();
                }
                return m_Instance;
            }
        }

        private static string GetFixedString(string s, string secret) {
            if (string.IsNullOrEmpty(s)) {
                return null;
            }
            if (string.IsNullOrEmpty(secret)) {
                secret = m_Secret;
            }
            // For example, input "abc" with secret "k" is hashed as "k@abc".
            return secret + "@" + s;
        }

        public static string EncodeString(
            string s, string secret = null
        ) {
            string ss = GetFixedString(s, secret);
            if (ss == null) {
                return null;
            }
            try {
                byte[] bytesIn = UTF8Encoding.UTF8.GetBytes(ss);
                SHA1CryptoServiceProvider cryptoSP = new SHA1CryptoServiceProvider();
                byte[] bytesOut = cryptoSP.ComputeHash(bytesIn);
                StringBuilder sb = new StringBuilder();
                foreach (byte b in bytesOut) {
                    // "X2" gives two uppercase hex digits per byte, so the 20-byte SHA1 digest
                    // becomes 40 characters.
                    sb.Append(b.ToString("X2"));
                }
                return sb.ToString();
            } catch (Exception x) {
                AceLogger.WriteError(
                    "exception {0}: fail to encode string", x.Message
                );
                return null;
            }
        }

        public static bool IsDevVer(string ver) {
            // Only the exact literal "0.0.*" counts. Other versions, such as "0.0.1", do not.
            return ver != null && ver == "0.0.*";
        }
    }
}
