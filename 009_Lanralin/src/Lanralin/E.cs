using System;


namespace Lanralin {
    // new exceptions
    public class E : Exception {
        /// <summary>
        /// The constructor is private, so instances come only from the implicit conversion from a
        /// string, for example throw (E)"text".
        /// </summary>
        E(string e) : base(e) { }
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
