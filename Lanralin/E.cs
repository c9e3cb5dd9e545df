using System;


namespace Lanralin {
    // new exceptions
    public class E : Exception {
        /// <summary>
        /// Made with new E("text") or by the implicit conversion from a string, throw (E)"text".
        /// </summary>
        public E(string e) : base(e) { }
        public static implicit operator E(string ex) {
            return new E(ex);
        }
    }

    public class Die : Exception {
        public Die() : base("died") { }
        public Die(string s) : base("die: " + s) { }
        /// <summary>
        /// The message is formatted by Util.Format and prefixed with "die: ".
        /// </summary>
        public Die(string f, params object[] s) : base("die: " + Lanralin.Utils.Util.Format(f, s)) { }
    }
}
