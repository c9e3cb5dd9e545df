/*
 * Keeps a static map from error number to CoreError subclass: every constructor call records its
 * own type under the number its ErrorNum override returns, and GetCoreError later turns a number
 * back into a fresh instance of that type by reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Lanralin.Core
{
    public class CoreError
    {
        private static Dictionary<byte, Type> m_CoreErrorTypes = new Dictionary<byte, Type>();

        public virtual byte ErrorNum { get { throw new NotImplementedException(); } }

        public CoreError()
        {
            // Calling the virtual ErrorNum here runs the subclass override; a plain CoreError
            // throws NotImplementedException at this point, so only subclasses can be built.
            byte n = this.ErrorNum;
            lock (m_CoreErrorTypes)
            {
                Type existing;
                if (m_CoreErrorTypes.TryGetValue(n, out existing) && existing != this.GetType())
                    throw new AceException(
                        "Multiple CoreErrors with same Error Number! ({0} for {1} and {2})",
                        n, existing, this.GetType()
                    );
                m_CoreErrorTypes[n] = this.GetType();
            }
        }

        /// <summary>
        /// Returns null for a number whose type was never constructed or has no public
        /// parameterless constructor. Otherwise it returns a new instance, not a shared one, whose
        /// constructor re-enters this lock on the same thread, which Monitor allows.
        /// </summary>
        public static CoreError GetCoreError(byte num)
        {
            lock (m_CoreErrorTypes)
            {
                Type type;
                if (!m_CoreErrorTypes.TryGetValue(num, out type))
                    return null;
                var ci = type.GetConstructor(Type.EmptyTypes);
                if (ci == null)
                    return null;
                return ci.Invoke(new object[0]) as CoreError;
            }
        }

    }
}
