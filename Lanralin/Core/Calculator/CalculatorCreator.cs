/*
 * Builds a calculator at runtime from a formula string. It fills a C# source template stored as an
 * embedded resource, compiles the result in memory with CodeDom and instantiates the single
 * generated class. CodeTemplate loads the template lazily and caches it in a static field.
 * CreateFormulaCalculator substitutes the name, description and formula placeholders, picks a
 * class name, compiles against the assembly that defines BaseCalculator and invokes the generated
 * constructor with no arguments.
 */
using System;
using System.IO;
using System.CodeDom.Compiler;
using System.Reflection;
using Microsoft.CSharp;

namespace Lanralin.Core.Calculator
{
    public class CalculatorCreator
    {
        private static readonly string TemplateResourceName =
            @"Solvelin.Ace.Finance.Calculators.FormulaTemplate.cs";

        /// <summary>
        /// Cached template text; stays null or empty until a load succeeds.
        /// </summary>
        private static string m_CodeTemplate = null;


        /// <summary>
        /// Any failure while opening or reading the resource is logged at info level and yields
        /// null.
        /// </summary>
        private static string LoadTemplate()
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            try
            {
                Stream stream = null;
                string templateCode = string.Empty;

                stream = assembly.GetManifestResourceStream(TemplateResourceName);
                StreamReader sr = new StreamReader(stream);

                if (stream != null)
                {
                    templateCode = sr.ReadToEnd();
                    stream.Close();
                }

                return templateCode;
            }
            catch (Exception e)
            {
                Lanralin.Logger.WriteInfo("Failed to load resource " + TemplateResourceName + " from assembly " + assembly.GetName().Name + ". " + e.Message);
                return null;
            }
        }

        public static string CodeTemplate
        {
            get
            {
                // Only a non-empty result counts as loaded, so a failed load is retried on the
                // next access.
                if (string.IsNullOrEmpty(m_CodeTemplate))
                    m_CodeTemplate = LoadTemplate();
                return m_CodeTemplate;
            }
        }


        public static BaseCalculator CreateFormulaCalculator(string name, String formula)
        {
            string code = CodeTemplate;
            string actualCode = code.Replace("__NAME__", name);
            actualCode = actualCode.Replace("__DESCRIPTION__", name);
            actualCode = actualCode.Replace("__CODE__", formula);
            // Class name comes from the hex hash of the current time; for example, a hash of 6699
            // gives FormulaCalculator_1A2B.
            string baseCalcClassname = string.Format("FormulaCalculator_{0:X}", DateTime.Now.GetHashCode());
            actualCode = actualCode.Replace("__BASECALCULATORCLASSNAME__", baseCalcClassname);

            const string providerName = "CSharp";
            var provider = CodeDomProvider.CreateProvider(providerName);
            var csharpProvider = new CSharpCodeProvider();
            var options = new CompilerParameters();
            options.GenerateInMemory = true;
            options.GenerateExecutable = false;
            // The generated code is compiled against the assembly defining BaseCalculator so the
            // template can derive from it.
            options.ReferencedAssemblies.Add(typeof(BaseCalculator).Assembly.Location);
            CompilerResults results = provider.CompileAssemblyFromSource(options, actualCode);

            // Every error text is traced, and the first one is carried in the thrown exception.
            // The Errors collection also holds warnings, so any entry aborts creation.
            if (results.Errors.Count > 0)
            {
                System.Diagnostics.Trace.WriteLine("Failed to compile");
                for (int i = 0; i < results.Errors.Count; ++i)
                    System.Diagnostics.Trace.WriteLine(results.Errors[i].ErrorText);
                throw new Exception("Failed to compile code." + results.Errors[0].ErrorText);
            }
            else
            {
                Assembly asm = results.CompiledAssembly;
                // The template must declare the class in the Solvelin.Ace.Finance namespace under
                // the substituted name.
                Type type = asm.GetType("Solvelin.Ace.Finance." + baseCalcClassname);
                var ctor = type.GetConstructors();
                // Exactly one constructor is expected, and it is invoked with no arguments. The as
                // cast yields null if the generated type is not a BaseCalculator.
                System.Diagnostics.Trace.Assert(ctor.GetLength(0) == 1);
                ConstructorInfo constructor = ctor.GetValue(0) as ConstructorInfo;
                return constructor.Invoke(new object[] { }) as BaseCalculator;
            }
        }
    }
}
