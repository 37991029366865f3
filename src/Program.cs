/*
 * Walks a library's type information as a tree and reports each node through the
 * ComExplorer.pFunOn* delegates. The order is the library, then each class, then that class's
 * events with their parameters and those parameters' public fields, then its properties, then its
 * indexed properties. Each delegate's return value is handed as the parent handle to the calls for
 * that node's children, so the receiver decides what a handle means. Main points every delegate at
 * Print, which returns hParent + 1. That makes the handles depths: library 0, classes 1, events
 * and properties 2, parameters 3, fields 4.
 */
using System;
using System.Reflection;

namespace ComExplorerNamespace
{
    public static class Program
    {
        /// <summary>
        /// Reads the library and reports it through the ComExplorer.pFunOn* callbacks; what each
        /// callback returns is the hParent of the calls for what lies under it. Returns the number
        /// of components, or -1 when the library can't be found or read.
        /// </summary>
        public static int myMain(string DllFileName, string sDllGuidOrClassCLSID, string version, string objectName, string lang)
        {
            try
            {
                // An empty second argument selects lookup by file; otherwise the string must parse
                // as a Guid, and a FormatException from a bad one is caught below and gives -1.
                TypeLibInfo tli = String.IsNullOrEmpty(sDllGuidOrClassCLSID)
                    ? ComExplorer.GetInformation(DllFileName)
                    : ComExplorer.GetInformation(new Guid(sDllGuidOrClassCLSID), version);
                // Format "B" plus ToUpper gives the braced upper-case form, such as
                // {B2462F37-1A71-4FB7-AD25-371E72DB2A45}.
                int hDll = ComExplorer.pFunOnDLL(tli.Path, tli.ID.ToString("B").ToUpper(), tli.Version, tli.Name, tli.Components.Length);
                for (int i = 0; i < tli.Components.Length; i++)
                {
                    ComponentInfo ci = tli.Components[i];
                    // A component without an OriginalType is reported with an empty base type
                    // name.
                    int hClass = ComExplorer.pFunOnClass(hDll, i, ci.OriginalType == null ? "" : ci.OriginalType.FullName, ci.ComponentType.FullName, ci.Guid,
                        ci.Events.Length, ci.Properties.Length, ci.IndexProperties.Length);
                    for (int j = 0; j < ci.Events.Length; j++)
                    {
                        EventInfo ev = ci.Events[j];
                        // The base name is filled in only when the original type has an event of
                        // the same name; events that exist only on the component type get "".
                        string sNameBase = ci.OriginalType != null && ci.OriginalType.GetEvent(ev.Name) != null ? ev.Name : "";
                        // The parameters are those of the handler delegate's Invoke signature.
                        ParameterInfo[] pars = ev.EventHandlerType.GetMethod("Invoke").GetParameters();
                        // The flag is 1 when the component type itself declares the event and 0
                        // when it comes from a base type.
                        int hEvent = ComExplorer.pFunOnEvent(hClass, j, sNameBase, ev.Name, ev.EventHandlerType.FullName,
                            ev.DeclaringType == ci.ComponentType ? 1 : 0, pars.Length);
                        for (int k = 0; k < pars.Length; k++)
                        {
                            ParameterInfo p = pars[k];
                            FieldInfo[] fields = p.ParameterType.GetFields(BindingFlags.Public | BindingFlags.Instance);
                            int hParam = ComExplorer.pFunOnParam(hEvent, k, p.Name, p.ParameterType.FullName, p.ParameterType.IsByRef, fields.Length);
                            for (int m = 0; m < fields.Length; m++)
                            {
                                FieldInfo f = fields[m];
                                // The info name joins parameter and field, such as "e.FileName";
                                // the flag is 0 for readonly or const fields and 1 otherwise.
                                ComExplorer.pFunOnField(hParam, m, f.Name, f.FieldType.FullName, p.Name + "." + f.Name, f.IsInitOnly || f.IsLiteral ? 0 : 1);
                            }
                        }
                    }
                    for (int j = 0; j < ci.Properties.Length; j++)
                    {
                        PropertyInfo prop = ci.Properties[j];
                        // The read/write value is a bit mask: 1 for readable, 2 for writable, so a
                        // get-and-set property gives 3.
                        ComExplorer.pFunOnProperty(hClass, j, prop.Name, prop.PropertyType.FullName, (prop.CanRead ? 1 : 0) + (prop.CanWrite ? 2 : 0),
                            prop.GetIndexParameters().Length);
                    }
                    for (int j = 0; j < ci.IndexProperties.Length; j++)
                    {
                        // The indexed property's type is its getter's return type.
                        ComExplorer.pFunOnPropertyIndex(hClass, j, ci.IndexProperties[j].ShortName, ci.IndexProperties[j].MethodGet.ReturnType.FullName);
                    }
                }
                return tli.Components.Length;
            }
            catch (Exception ex)
            {
                // Any failure, including one thrown by a callback, is logged by message and gives
                // -1, even after callbacks for earlier nodes have already run.
                Logger.WriteLine(ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// ComExplorer &lt;library file&gt; [GUID or CLSID [version]]: prints one line per callback,
        /// indented by its hParent, which here is the depth.
        /// </summary>
        static int Main(string[] args)
        {
            // Without a library file the program prints usage and exits with 1.
            if (args.Length == 0)
            {
                Console.WriteLine("ComExplorer <library file> [GUID or CLSID [version]]");
                return 1;
            }
            // The library is printed at depth 0, and Print returns 1, the handle its classes
            // receive.
            ComExplorer.pFunOnDLL = (file, guid, version, name, nClass) => Print(0, "DLL", file, guid, version, name, nClass);
            ComExplorer.pFunOnClass = (h, i, sTypeBase, sTypeNet, sCLSID, nEvents, nProps, nIndexedProps) =>
                Print(h, "Class", i, sTypeBase, sTypeNet, sCLSID, nEvents, nProps, nIndexedProps);
            ComExplorer.pFunOnEvent = (h, i, sNameBase, sNameNet, sTypeNet, Flags, nArgs) => Print(h, "Event", i, sNameBase, sNameNet, sTypeNet, Flags, nArgs);
            ComExplorer.pFunOnParam = (h, i, sName, sType, flByRef, nFields) => Print(h, "Param", i, sName, sType, flByRef, nFields);
            ComExplorer.pFunOnField = (h, i, sName, sType, sInfoName, flCanReadWrite) => Print(h, "Field", i, sName, sType, sInfoName, flCanReadWrite);
            ComExplorer.pFunOnProperty = (h, i, sName, sType, flagRW, nIndex) => Print(h, "Property", i, sName, sType, flagRW, nIndex);
            ComExplorer.pFunOnPropertyIndex = (h, i, sName, sType) => Print(h, "PropertyIndex", i, sName, sType);
            // Absent optional arguments are passed as empty strings.
            int ret = ComExplorer.FunComExplorer(args[0], args.Length > 1 ? args[1] : "", args.Length > 2 ? args[2] : "");
            // Only a negative count maps to exit code 1.
            return ret >= 0 ? 0 : 1;
        }

        private static int Print(int hParent, string kind, params object[] values)
        {
            // Indentation is two spaces per level, and values are joined with ", ".
            Console.WriteLine(new string(' ', 2 * hParent) + kind + ": " + String.Join(", ", values));
            // Returning hParent + 1 makes every child's handle its depth.
            return hParent + 1;
        }
    }
}
