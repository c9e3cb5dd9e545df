/*
 * Generates C# source for one class whose methods each take the wrapped object as their only
 * parameter, compiles that source at runtime, and runs a chosen method on the object. The
 * constructor writes the opening of the namespace and class. AddMethod appends one method per
 * call. SetSourceEnd closes the braces. Compile then turns the accumulated text into an assembly,
 * and InvokeMethodCode calls Compile again on every call before finding and running the named
 * method. SourceCodeCheckOk uses a temporary manager to check that a single method body compiles
 * against a given object.
 */
using System;
using System.IO;

using Lanralin;
using Solvelin.Ace.Util;

namespace Solvelin.Ace.UI
{
    public class LanralinMenuSourceManager
    {
        /// <summary>
        /// Object handed to every generated method; its runtime type becomes the parameter type of
        /// each method and is what InvokeMethodCode passes in.
        /// </summary>
        object m_Object;

        public LanralinMenuSourceManager(object o)
        {
            m_Object = o;
            SetSourceStart();
        }

        /// <summary>
        /// Assembly file names handed to the compiler; generated code can use types only from these
        /// assemblies.
        /// </summary>
        public static string[] m_ReferencedAssemblies = new string[] { "System.dll", "mscorlib.dll", "System.Data.dll",
        "System.Drawing.dll", "System.Configuration.dll", "System.Core.dll", "System.Management.dll", "System.Runtime.Remoting.dll",
        "System.Windows.Forms.dll", "System.Xml.Linq.dll", "System.Xml.dll", 
        "Lanralin.dll", "AceBase.dll", "ZenleTo.dll", "Mzi.dll", "AceSpreadCalc.dll",
        "AceExcelFile.dll", "AceHistRates.dll", "AceControls.dll", "SpreadSheetControl.Dll"
        };

        public static string[] ReferencedAssemblies
        {
            get { return m_ReferencedAssemblies; }
        }

        string m_SourceCode = "";

        public string SourceCode
        {
            get { return m_SourceCode; }
        }

        /// <summary>
        /// Count of added methods; it makes each generated method name unique, and IsEmptySource
        /// treats zero as nothing to compile.
        /// </summary>
        int m_MethodIdCounter = 0;

        public bool IsEmptySource
        {
            get { return m_MethodIdCounter == 0; }
        }
        /// <summary>
        /// Names returned by AddMethod, which IsMethodBelong checks against.
        /// </summary>
        Set<string> m_AddedMethods = new Set<string>();

        string m_CompiledObjectName = "";
        

        public string CompiledObjectName
        {
            get {
                // SetSourceStart assigns the field before reading this property, so the class
                // declaration already uses the prefixed name; the bare fallback only applies while
                // the field is still empty.
                if(m_CompiledObjectName == "")
                    return "OnFly";

                return m_CompiledObjectName; 
            }
        }

        public string NameSpace
        {
            get { return "Solvelin.Ace.UI"; }
        }

        public string CompiledObjectFullName
        {
            get { return NameSpace + "." + CompiledObjectName; }
        }

        private void SetSourceStart()
        {
            string shortName = LanralinMenuManager.GetObjectShortTypeName(m_Object);

            m_CompiledObjectName = "OnFly" + shortName;

            // Leaves the namespace and class open. SetSourceEnd must be called once, after the
            // last AddMethod and before Compile, or the source has unbalanced braces.
            m_SourceCode = "using System;\r\nusing System.Windows.Forms;\r\nusing System.Text.RegularExpressions;\r\nusing System.Collections.Generic;\r\nusing System.Drawing;\r\nnamespace " + NameSpace + "\r\n{\r\n    public class " + CompiledObjectName + "\r\n    {";
        }
        public void SetSourceEnd()
        {
            m_SourceCode += "\r\n    }\r\n}";
        }


        public string AddMethod(string source, string methodNameExt)
        {
            string type = m_Object.GetType().ToString();
            string shortTypeName = LanralinMenuManager.GetObjectShortTypeName(m_Object);
            // Pre-increment numbers methods from 1, e.g. short name "Grid" with extension
            // "TestMethod" on the first call gives "Grid_TestMethod_1".
            string methodName = string.Format("{0}_{1}_{2}", shortTypeName, methodNameExt, ++m_MethodIdCounter);
            m_AddedMethods.Add(methodName);
            // The caller's text is inserted verbatim as the body; it sees the object as parameter
            // o, typed by its full runtime type name, and the method is public void.
            m_SourceCode += "\r\n            public void " + methodName + "(" + type + " o)\r\n            {\r\n" + source + "\r\n            }";
            return methodName;
        }


        public bool WriteSourceToFile()
        {
            // Relative path Compile\<class name>.cs, resolved by AceFile; the result is AceFile's
            // success flag.
            string path = Path.Combine("Compile", CompiledObjectName + ".cs");
            return AceFile.Instance.TryWriteUserFile(null, path, m_SourceCode);
        }

        public System.Reflection.Assembly Assembly { get; private set; }
        /// <summary>
        /// Returns null without compiling when no method was added. The result is also kept in
        /// Assembly, but each call compiles again. Any compiler error text is written to
        /// Compile\errors.txt, and the assembly is returned as the compiler gave it.
        /// </summary>
        public System.Reflection.Assembly Compile()
        {
            if (IsEmptySource)
                return null;

            Assembly = LanralinCompiler.CompileAssembly(m_SourceCode, ReferencedAssemblies);
            if (!string.IsNullOrEmpty(LanralinCompiler.LastError))
                AceFile.Instance.TryWriteUserFile(null, @"Compile\errors.txt", LanralinCompiler.LastError);

            return Assembly;
        }

        public bool CanCompile()
        {
            // Performs a full compile, so it replaces Assembly as a side effect.
            return Compile() != null;
        }

        public static bool SourceCodeCheckOk(object obj, string source)
        {
            // Built for obj's type, so the snippet is checked with o typed as obj's runtime type.
            LanralinMenuSourceManager mgr = new LanralinMenuSourceManager(obj);
            mgr.AddMethod(source, "TestMethod");
            mgr.SetSourceEnd();
            return mgr.CanCompile();
        }

        public static void ClearCompilerCache()
        {
            LanralinCompiler.ClearCompilerCache();
        }

        public bool IsMethodBelong(string method)
        {
            return m_AddedMethods.Contains(method);
        }

        public bool InvokeMethodCode(string methodName)
        {
            System.Reflection.Assembly myCompiledAssembly = Compile();
            if (myCompiledAssembly == null)
                return false;
            System.Reflection.MethodInfo methodInfo;
            object obj;
            try
            {
                // A null type from GetType makes CreateInstance throw; that lands in the catch, is
                // logged and gives false.
                System.Type type = myCompiledAssembly.GetType(CompiledObjectFullName);
                obj = Activator.CreateInstance(type);
                methodInfo = type.GetMethod(methodName, System.Reflection.BindingFlags.Instance 
                    | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex);
                return false;
            }
            if (methodInfo == null || obj == null)
                return false;

            System.Reflection.ParameterInfo[] parInfos = methodInfo.GetParameters();

            // Checks that the method has the signature AddMethod writes: one parameter whose type
            // name text equals the wrapped object's type name, and a void return.
            if (parInfos.Length != 1 || parInfos[0].ParameterType.ToString() != m_Object.GetType().ToString())
            {
                return false;
            }

            if(methodInfo.ReturnParameter.ParameterType != typeof(void)) 
            {
                return false;
            }

            try
            {
                // Exceptions thrown inside the generated method arrive wrapped by reflection; they
                // are logged and reported as false.
                methodInfo.Invoke(obj, new object[] { m_Object });
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex);
                return false;
            }
            return true;
        }
    }

}
