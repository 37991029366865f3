using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.Win32;
using System.Windows.Forms.Design;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ComExplorerNamespace
{
    public static partial class ComExplorer
    {
        public static string assemblyStoreFolder = Path.GetTempPath();
        public delegate int OnClassEvent(int hParent, int index, string sTypeBase, string sTypeNet, string sCLSID, int nEvents, int nProps, int nIndexedProps);

        public delegate int OnDLLEvent(string sDllFileName, string sDllGuid, string pDllVersion, string sDllInternalName, int nClass);

        public delegate int OnEventEvent(int hParent, int index, string sNameBase, string sNameNet, string sTypeNet, int Flags, int nArgs);

        public delegate int OnFieldEvent(int hParent, int index, string sName, string sType, string sInfoName, int flCanReadWrite);

        public delegate int OnParamEvent(int hParent, int index, string sName, string sType, bool flByRef, int nFields);

        public delegate int OnPropertyEvent(int hParent, int index, string sName, string sType, int flagRW, int nIndex);

        public delegate int OnPropertyIndexEvent(int hParent, int index, string sName, string sType);

        public static OnDLLEvent pFunOnDLL;
        public static OnClassEvent pFunOnClass;
        public static OnEventEvent pFunOnEvent;
        public static OnParamEvent pFunOnParam;
        public static OnFieldEvent pFunOnField;
        public static OnPropertyEvent pFunOnProperty;
        public static OnPropertyIndexEvent pFunOnPropertyIndex;

        private enum RegKind
        {
            RegKind_Default = 0,
            RegKind_Register = 1,
            RegKind_None = 2
        }

#if WINDOWS
        [DllImport("oleaut32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void LoadTypeLibEx(string strTypeLibName, RegKind regKind, [MarshalAs(UnmanagedType.Interface)] out object typeLib);
#endif

        private static Dictionary<string, TypeLibInfo> tlbCashe = new Dictionary<string, TypeLibInfo>();

        public static TypeLibInfo GetInformation(Guid clsid, string version)
        {
            bool isClassFile = false;
            if (clsid == Guid.Empty)
            {
                throw new Exception("Не задан CLSID/GUID");
            }
            // Looks up the registered win32 path of the type library for this GUID, version and
            // locale 0; if that fails the GUID is treated as a class CLSID and its in-process
            // server file is used instead.
            string regPath = @"HKEY_CLASSES_ROOT\TypeLib\{0}\{1}\0\win32";
            String answear = (string)Registry.GetValue(String.Format(regPath, clsid.ToString("B"), version), "", null);
            if (String.IsNullOrEmpty(answear))
            {
                regPath = @"HKEY_CLASSES_ROOT\CLSID\{0}\InprocServer32";
                answear = (string)Registry.GetValue(String.Format(regPath, clsid.ToString("B")), "", null);
                isClassFile = true;
            }
            if (String.IsNullOrEmpty(answear))
            {
                throw new Exception(String.Format("Объект с CLSID/GUID = {0} не найден.", clsid.ToString("B")));
            }
            if (isClassFile)
            {
                // A CLSID found through InprocServer32 narrows the result to that one class; a
                // type library GUID returns all classes.
                return GetInformation(answear, clsid);
            }
            else
            {
                return GetInformation(answear);
            }
        }

        public static TypeLibInfo GetInformation(string DllName)
        {
            return GetInformation(DllName, Guid.Empty);
        }
        public static TypeLibInfo GetInformation(string DllName, Guid clsid)
        {
            TypeLibInfo tli = new TypeLibInfo();
            if (!File.Exists(DllName))
            {
                throw new FileNotFoundException();
            }
            string cacheKey = DllName + "|" + clsid.ToString("B");
            if (tlbCashe.ContainsKey(cacheKey))
            {
                return tlbCashe[cacheKey];
            }
            object pTypeLib;
            // RegKind_None loads the type library without writing it to the registry.
            ComExplorer.LoadTypeLibEx(DllName, RegKind.RegKind_None, out pTypeLib);
            if (pTypeLib == null)
            {
                throw new Exception("Ошибка LoadTypeLibEx");
            }
            tli.Name = Marshal.GetTypeLibName((ITypeLib)pTypeLib);
            tli.ID = Marshal.GetTypeLibGuid((ITypeLib)pTypeLib);
            tli.Version = GetTypeLibVersion((ITypeLib)pTypeLib);
            tli.Path = DllName;
            // Name, GUID and version are read first because the COM object is released here and
            // must not be used after this.
            Marshal.ReleaseComObject(pTypeLib);

            Assembly asm = null;
            Assembly origAsm = null;
            List<ComponentInfo> comps = new List<ComponentInfo>();

            FileInfo fi = new FileInfo(DllName);
            var options = new AxImporter.Options();

            // Each type library gets its own folder under the temp path, named from the library
            // name, so wrappers of different libraries do not collide.
            options.outputDirectory = Path.Combine(assemblyStoreFolder,"~VBto~"+tli.Name);
            if (!Directory.Exists(options.outputDirectory))
            {
                Directory.CreateDirectory(options.outputDirectory);
            }
            options.outputName = String.Format("AxInterop.{0}.dll", fi.Name);
            // With overwriteRCW false, an interop assembly already in the folder is not
            // regenerated.
            options.overwriteRCW = false;
            var axiEx = new AxImporter(options);
            axiEx.GenerateFromFile(fi);
            String AxDllFile = Path.Combine(options.outputDirectory, options.outputName);
            String AxDllOrigFile = "";
            // Of the generated files, the first one whose name contains the library name and is
            // not the Ax wrapper is taken as the plain interop assembly; if none matches the path
            // stays empty.
            foreach (String GeneratedFileName in axiEx.GeneratedAssemblies)
            {
                if (Path.GetFileName(GeneratedFileName).Contains(tli.Name) && GeneratedFileName != AxDllFile)
                {
                    AxDllOrigFile = GeneratedFileName;
                    break;
                }
            }
            Logger.WriteLine(AxDllFile);
            asm = Assembly.LoadFrom(AxDllFile); // generated Ax-dll
            origAsm = Assembly.LoadFrom(AxDllOrigFile); // original interop dll

            try
            {
                // GetTypes throws ReflectionTypeLoadException when any type fails to load; the
                // catch below then logs only the first loader error and keeps whatever components
                // were gathered before the throw.
                foreach (Type type in asm.GetTypes())
                {
                    // Delegate types generated for events are excluded; every other class is
                    // treated as a component candidate.
                    if (type.IsClass && type.BaseType != typeof(MulticastDelegate) && type.BaseType != typeof(System.Delegate))
                    { // it can be a class
                        ComponentInfo ci = new ComponentInfo();
                        ci.ComponentType = type;
                        ci.Guid = GetTypeClsid(type);
                        // search specific class by CLSID
                        if (clsid != Guid.Empty && (string.IsNullOrEmpty(ci.Guid) || !Guid.Equals(new Guid(ci.Guid), clsid)))
                            continue;
                        ci.OriginalType = GetOriginalType(type, origAsm);
                        ci.EventMulticaster = GetEventMulticaster(type, asm);
                        List<EventInfo> ListEventInfo = new List<EventInfo>();
                        foreach (EventInfo ev in type.GetEvents())
                        {
                            ListEventInfo.Add(ev);
                        }
                        ci.Events = ListEventInfo.ToArray();
                        List<PropertyInfo> ListPropertyInfo = new List<PropertyInfo>();
                        foreach (PropertyInfo prop in type.GetProperties())
                        {
                            ListPropertyInfo.Add(prop);
                        }
                        ci.Properties = ListPropertyInfo.ToArray();
                        List<IndexProperty> indexProps = new List<IndexProperty>();
                        MethodInfo[] methods = type.GetMethods();
                        foreach (MethodInfo minf in methods)
                        {
                            // An index-style property is a getter with one or more parameters, all
                            // Int16 or Int32; a parameterless getter is an ordinary property and
                            // is left to GetProperties.
                            if (minf.Name.StartsWith("get_") && minf.ReturnType.FullName != typeof(void).FullName)
                            {
                                // the method has parameters and all of them are of type integer or short
                                bool hasIndex = true;
                                ParameterInfo[] pars = minf.GetParameters();
                                if (pars.Length > 0)
                                {
                                    foreach (ParameterInfo pinf in pars)
                                    {
                                        string typeName = pinf.ParameterType.FullName;
                                        if (typeName != typeof(System.Int16).FullName &&
                                            typeName != typeof(System.Int32).FullName)
                                        {
                                            hasIndex = false;
                                            break;
                                        }
                                    }
                                    if (hasIndex)
                                    {
                                        IndexProperty ip = new IndexProperty();
                                        ip.MethodGet = minf;
                                        // Drops the four-character "get_" prefix, so "get_Item"
                                        // gives "Item".
                                        ip.ShortName = minf.Name.Substring(4);
                                        // The setter is matched by name only; if none exists
                                        // MethodSet stays null and the property is read-only.
                                        foreach (MethodInfo minfSet in methods)
                                        {
                                            if (minfSet.Name == "set_" + ip.ShortName)
                                            {
                                                ip.MethodSet = minfSet;
                                                break;
                                            }
                                        }
                                        indexProps.Add(ip);
                                    }
                                }
                            }
                        }
                        ci.IndexProperties = indexProps.ToArray();
                        comps.Add(ci);
                    }
                }
            }
            catch (ReflectionTypeLoadException ex2)
            {
                Logger.WriteLine(ex2.LoaderExceptions[0].Message);
            }
            tli.Components = comps.ToArray();
            tlbCashe[cacheKey] = tli;
            return tli;
        }

        private static string GetTypeLibVersion(ITypeLib typeLib)
        {
            IntPtr pAttr;
            typeLib.GetLibAttr(out pAttr);
            System.Runtime.InteropServices.ComTypes.TYPELIBATTR attr = (System.Runtime.InteropServices.ComTypes.TYPELIBATTR)Marshal.PtrToStructure(pAttr, typeof(System.Runtime.InteropServices.ComTypes.TYPELIBATTR));
            // Version is built as "major.minor", e.g. 1 and 0 give "1.0".
            string version = attr.wMajorVerNum + "." + attr.wMinorVerNum;
            // The attribute block belongs to the type library and must be handed back with
            // ReleaseTLibAttr after copying.
            typeLib.ReleaseTLibAttr(pAttr);
            return version;
        }

        private static Type GetEventMulticaster(Type type, Assembly asm)
        {
            // Matches by simple name across the Ax assembly, e.g. class AxPlayer looks for
            // AxPlayerEventMulticaster; null when absent.
            string multicasterName = type.Name + "EventMulticaster";
            foreach (Type t in asm.GetTypes())
            {
                if (t.Name == multicasterName)
                    return t;
            }
            return null;
        }

        private static Type GetOriginalType(Type type, Assembly origAsm)
        {
            // The Ax wrapper's Clsid attribute value is compared with the Guid attribute of
            // interop types; both are upper-cased, and GetTypeGuid adds braces, so the comparison
            // assumes the Clsid value carries braces too.
            string typeClsid = GetTypeClsid(type);
            if (string.IsNullOrEmpty(typeClsid)) return null;
            foreach (Type t in origAsm.GetTypes())
            {
                string guid = GetTypeGuid(t);
                if (!string.IsNullOrEmpty(guid) && guid == typeClsid)
                    return t;
            }
            return null;  // NOTFOUND
        }

        public static string GetTypeGuid(Type type)
        {
            GuidAttribute[] guids = (GuidAttribute[])type.GetCustomAttributes(typeof(GuidAttribute), false);
            if (guids != null && guids.Length > 0)
            {
                // Returns the first Guid attribute upper-cased and wrapped in braces, or an empty
                // string when the type has none.
                return "{" + guids[0].Value.ToUpper() + "}";
            }
            return "";
        }

        public static string GetTypeClsid(Type type)
        {
            AxHost.ClsidAttribute[] clsids = (AxHost.ClsidAttribute[])type.GetCustomAttributes(typeof(AxHost.ClsidAttribute), false);
            if (clsids != null && clsids.Length > 0)
            {
                // Empty string means the type carries no AxHost.Clsid attribute.
                return clsids[0].Value.ToUpper();
            }
            return "";
        }

        public static int FunComExplorer(string DllFileName, string sDllGuidOrClassCLSID, string version)
        {
            string objectName = "AxVideoDxPlayer1";
            string lang = "C#";
            return Program.myMain(DllFileName, sDllGuidOrClassCLSID, version, objectName, lang);
        }

    }

}
