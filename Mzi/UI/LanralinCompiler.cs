/*
 * Compiles C# source text into in-memory assemblies and caches each result under a key built from
 * the reference list plus the source. CompileAssembly checks that static cache first; on a miss
 * DoCompile runs the CodeDom C# provider, and a successful assembly is added to the cache. Any
 * failure returns null and leaves a timestamped report of the source and its errors in LastError.
 * All members are static, so the one cache and the one LastError value are shared by every caller.
 */
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.CodeDom.Compiler;
using Lanralin;
using System.Reflection;
using System;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Carries one CompilerError, using that error's own text as the exception message.
    /// </summary>
    public class CompileErrorException : System.Exception
    {
        public CompileErrorException(CompilerError error) : base(error.ToString()) { }
    }

    public class LanralinCompiler
    {
        private LanralinCompiler() { }

        /// <summary>
        /// Written only when a compile fails; a later successful compile leaves the previous
        /// failure report in place.
        /// </summary>
        public static string LastError {
            get;
            private set;
        }

        /// <summary>
        /// Report layout: a compile-time line, the full source, a dashed separator, then the error
        /// text.
        /// </summary>
        private static void UpdateLastError(string error, string fullSource)
        {
            StringBuilder sb = new StringBuilder();            
            sb.Append("Compile Time: " + DateTime.Now.ToLongTimeString() + "\r\n");
            sb.Append(fullSource);
            sb.Append("\r\n\r\n---------------------------------\r\n\r\n");
            sb.Append(error);
            LastError = sb.ToString();
        }

        /// <summary>
        /// Returns true only when the compile produced no errors; result is null when the provider
        /// threw, so callers must check the return value before using result.
        /// </summary>
        private static bool DoCompile(out CompilerResults result, string fullSource, params string [] referencedAssemblies)
        {
            // esto es lo que devuelve esta funcion si llegamos hasta aca, asi
            // a quien le llame le resulta mas facil detectar si todo fue bien o no
            result = null;

            // The "a.cs" name serves only to select the C# language for CodeDomProvider.
            string ext = Path.GetExtension("a.cs");
            CodeDomProvider PROVIDER = CodeDomProvider.CreateProvider(CodeDomProvider.GetLanguageFromExtension(ext));
            CompilerParameters CP = new CompilerParameters();
            // In-memory generation means no output file is needed and CompiledAssembly is loaded
            // directly from the result.
            CP.GenerateInMemory = true;

            foreach (string dll in referencedAssemblies)
                CP.ReferencedAssemblies.Add(dll);

            try
            {
                // Compilar el codigo fuente
                result = PROVIDER.CompileAssemblyFromSource(CP, fullSource);

                // Guards the case where the compile reports no errors yet produced no assembly,
                // which still counts as failure.
                if (result == null || (!result.Errors.HasErrors && result.CompiledAssembly == null)) 
                {
                    UpdateLastError("Compile error. No error info", fullSource);
                    return false;
                }

                bool hasErrors = result.Errors.HasErrors;

                if (hasErrors)
                {
                    StringBuilder sb = new StringBuilder();

                    // Errors also contains warnings, so once any real error exists the report
                    // numbers and lists warnings as well.
                    for (int i = 0; i < result.Errors.Count; i++)
                    {
                        sb.Append("error [" + i.ToString() + "]\r\n" + result.Errors[i].ToString());
                        sb.Append("\r\n\r\n");
                    }

                    UpdateLastError(sb.ToString(), fullSource);
                                
                }

                return !hasErrors;
            }
            catch (System.Exception ex)
            {
                AceLogger.WriteException(ex);
                result = null;
                UpdateLastError(ex.ToString(), fullSource);
                return false;
            }
        }

        /// <summary>
        /// Cache hits return the stored assembly without compiling; a failed compile returns null
        /// and is not cached, so the same bad source is compiled again on the next call.
        /// </summary>
        public static Assembly CompileAssembly(string fullSource, params string[] referencedAssemblies)
        {
            Assembly a;

            if (GetFromCache(out a, fullSource, referencedAssemblies))
                return a;
            
            CompilerResults result;
            
            if (DoCompile(out result, fullSource, referencedAssemblies) == false)
                return null;

            a = result.CompiledAssembly;
            AddToCache(fullSource, a, referencedAssemblies);
            return a;
        }

        /// <summary>
        /// Keys are the reference list joined by semicolons, a CRLF, then the full source text.
        /// </summary>
        static Dictionary<string, Assembly> m_AssemplyCache = new Dictionary<string, Assembly>();

        private static void AddToCache(string fullSource, Assembly assembly, params string[] referencedAssemblies)
        {
            if (assembly == null || string.IsNullOrEmpty(fullSource))
                return;

            string key = GetSourceKey(fullSource, referencedAssemblies);

            if (m_AssemplyCache.ContainsKey(key) == false)
                m_AssemplyCache.Add(key, assembly);
        }

        /// <summary>
        /// Example: {"System.dll", "System.Drawing.dll"} gives "System.dll;System.Drawing.dll"; an
        /// empty array gives "".
        /// </summary>
        public static string MergeToOneString(string [] array)
        {
            string s = "";
            for (int i = 0; i < array.Length; i++)
            {
                if (i != 0) 
                    s += ";";
                s += array[i];
            }

            return s;
        }

        /// <summary>
        /// The key keeps the order of the references, so the same source listed with references in
        /// a different order maps to a separate entry and is compiled again.
        /// </summary>
        private static string GetSourceKey(string fullSource, params string[] referencedAssemblies)
        {
            return MergeToOneString(referencedAssemblies) + "\r\n" + fullSource;
        }

        private static bool GetFromCache(out Assembly assembly, string fullSource, params string[] referencedAssemblies)
        {
            // Null or empty source never matches, and AddToCache also refuses it, so such source
            // is always passed to the compiler.
            if (string.IsNullOrEmpty(fullSource))
            {
                assembly = null;
                return false;
            }

            string key = GetSourceKey(fullSource, referencedAssemblies);
            return m_AssemplyCache.TryGetValue(key, out assembly);
        }

        /// <summary>
        /// Only empties the lookup; after this, a source compiled earlier is compiled again into a
        /// new assembly.
        /// </summary>
        public static void ClearCompilerCache()
        {
            if (m_AssemplyCache != null)
                m_AssemplyCache.Clear();
        }
    }
}
