// Stand-in for Windows' oleaut32.dll LoadTypeLibEx and for Marshal's type-library calls, which
// Mono does not implement; compiled into ComExplorer only when not building on Windows.
// On this machine a control library is a .NET assembly exported to COM: its type library's name
// is the assembly's simple name, its GUID the [assembly: Guid], its version major.minor.
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using TYPEKIND = System.Runtime.InteropServices.ComTypes.TYPEKIND;
using TYPELIBATTR = System.Runtime.InteropServices.ComTypes.TYPELIBATTR;

namespace ComExplorerNamespace
{
    public static partial class ComExplorer
    {
        private static void LoadTypeLibEx(string strTypeLibName, RegKind regKind, out object typeLib)
        {
            typeLib = new AssemblyTypeLib(Assembly.LoadFrom(strTypeLibName));
        }

        /// <summary>
        /// Takes the place, inside ComExplorer, of the System.Runtime.InteropServices.Marshal calls it makes.
        /// </summary>
        private static class Marshal
        {
            public static string GetTypeLibName(ITypeLib typeLib)
            {
                string name, docString, helpFile;
                int helpContext;
                typeLib.GetDocumentation(-1, out name, out docString, out helpContext, out helpFile);
                return name;
            }

            public static Guid GetTypeLibGuid(ITypeLib typeLib)
            {
                IntPtr pAttr;
                typeLib.GetLibAttr(out pAttr);
                Guid guid = ((TYPELIBATTR)PtrToStructure(pAttr, typeof(TYPELIBATTR))).guid;
                typeLib.ReleaseTLibAttr(pAttr);
                return guid;
            }

            // There are no COM objects here to release.
            public static int ReleaseComObject(object o)
            {
                return 0;
            }

            public static object PtrToStructure(IntPtr ptr, Type structureType)
            {
                return System.Runtime.InteropServices.Marshal.PtrToStructure(ptr, structureType);
            }
        }
    }

    /// <summary>
    /// The type library of a control library made in .NET: only its name and attributes are read.
    /// </summary>
    internal class AssemblyTypeLib : ITypeLib
    {
        private readonly AssemblyName name;
        private readonly GuidAttribute guid;

        public AssemblyTypeLib(Assembly assembly)
        {
            name = assembly.GetName();
            guid = assembly.GetCustomAttribute<GuidAttribute>();
            if (guid == null)
            {
                // TYPE_E_CANTLOADLIBRARY, as LoadTypeLibEx gives for a file without a type library.
                throw new COMException("No type library in " + assembly.Location, unchecked((int)0x80029C4A));
            }
        }

        public void GetDocumentation(int index, out string strName, out string strDocString, out int dwHelpContext, out string strHelpFile)
        {
            if (index != -1)
            {
                throw new NotImplementedException();
            }
            strName = name.Name;
            strDocString = null;
            dwHelpContext = 0;
            strHelpFile = null;
        }

        public void GetLibAttr(out IntPtr ppTLibAttr)
        {
            TYPELIBATTR attr = new TYPELIBATTR { guid = new Guid(guid.Value), wMajorVerNum = (short)name.Version.Major, wMinorVerNum = (short)name.Version.Minor };
            ppTLibAttr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TYPELIBATTR)));
            Marshal.StructureToPtr(attr, ppTLibAttr, false);
        }

        public void ReleaseTLibAttr(IntPtr pTLibAttr)
        {
            Marshal.FreeHGlobal(pTLibAttr);
        }

        public int GetTypeInfoCount() => throw new NotImplementedException();
        public void GetTypeInfo(int index, out ITypeInfo ppTI) => throw new NotImplementedException();
        public void GetTypeInfoType(int index, out TYPEKIND pTKind) => throw new NotImplementedException();
        public void GetTypeInfoOfGuid(ref Guid guid, out ITypeInfo ppTInfo) => throw new NotImplementedException();
        public void GetTypeComp(out ITypeComp ppTComp) => throw new NotImplementedException();
        public bool IsName(string szNameBuf, int lHashVal) => throw new NotImplementedException();
        public void FindName(string szNameBuf, int lHashVal, ITypeInfo[] ppTInfo, int[] rgMemId, ref short pcFound) => throw new NotImplementedException();
    }
}
