// Stand-in for System.Design's System.Windows.Forms.Design.AxImporter, which Mono does not
// implement; compiled into ComExplorer only when not building on Windows. A control library made
// in .NET is its own interop assembly; the Ax wrapper assembly is compiled here with CodeDom.
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.CSharp;

namespace System.Windows.Forms.Design
{
    public class AxImporter
    {
        public sealed class Options
        {
            public string outputDirectory;
            public string outputName;
            // The library is its own RCW: there is none to overwrite.
            public bool overwriteRCW;
        }

        private const BindingFlags Declared = BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;
        private readonly Options options;

        public AxImporter(Options options)
        {
            this.options = options;
        }

        public string[] GeneratedAssemblies { get; private set; }

        /// <summary>
        /// Writes outputDirectory/outputName: for each control C of the library (a public class with
        /// a [Guid], its CLSID) an AxHost class AxC forwarding C's properties and methods and
        /// declaring its events, and an empty AxCEventMulticaster.
        /// </summary>
        public string GenerateFromFile(FileInfo file)
        {
            Assembly library = Assembly.LoadFrom(file.FullName);
            StringBuilder code = new StringBuilder("namespace Ax" + library.GetName().Name + " {\n");
            foreach (Type c in library.GetTypes().Where(t => t.IsClass && t.IsPublic && t.IsDefined(typeof(GuidAttribute), false)))
            {
                string ax = "Ax" + c.Name;
                code.AppendFormat("[System.Windows.Forms.AxHost.Clsid(\"{{{0}}}\")]\npublic class {1} : System.Windows.Forms.AxHost {{\nprivate {2} ocx;\npublic {1}() : base(\"{0}\") {{ }}\n",
                    c.GetCustomAttribute<GuidAttribute>().Value, ax, TypeName(c));
                foreach (PropertyInfo p in c.GetProperties(Declared))
                {
                    code.AppendFormat("public {0} {1} {{ {2}{3}}}\n", TypeName(p.PropertyType), p.Name,
                        p.CanRead ? "get { return ocx." + p.Name + "; } " : "", p.CanWrite ? "set { ocx." + p.Name + " = value; } " : "");
                }
                foreach (MethodInfo m in c.GetMethods(Declared).Where(m => !m.IsSpecialName))
                {
                    ParameterInfo[] pars = m.GetParameters();
                    code.AppendFormat("public {0} {1}({2}) {{ {3}ocx.{1}({4}); }}\n", TypeName(m.ReturnType), m.Name,
                        string.Join(", ", pars.Select(a => TypeName(a.ParameterType) + " " + a.Name)),
                        m.ReturnType == typeof(void) ? "" : "return ", string.Join(", ", pars.Select(a => a.Name)));
                }
                foreach (EventInfo e in c.GetEvents(Declared))
                {
                    code.AppendFormat("public event {0} {1};\n", TypeName(e.EventHandlerType), e.Name);
                }
                code.AppendFormat("}}\npublic class {0}EventMulticaster {{ }}\n", ax);
            }
            string output = Path.Combine(options.outputDirectory, options.outputName);
            CompilerParameters parameters = new CompilerParameters(new[] { "System.dll", "System.Windows.Forms.dll", file.FullName }, output);
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, code.Append("}\n").ToString());
            foreach (CompilerError error in results.Errors)
            {
                if (!error.IsWarning)
                {
                    throw new Exception(error.ErrorText);
                }
            }
            GeneratedAssemblies = new[] { file.FullName, output };
            return output;
        }

        private static string TypeName(Type type)
        {
            return type == typeof(void) ? "void" : type.FullName.Replace('+', '.');
        }
    }
}
