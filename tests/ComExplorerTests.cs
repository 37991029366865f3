using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ComExplorerNamespace;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ComExplorerTests
{
    // ComExplorer's callbacks and cache are static: the tests run one at a time.
    public class ComExplorerTests
    {
        private const string LibraryGuid = "{B2462F37-1A71-4FB7-AD25-371E72DB2A45}";
        /// <summary>
        /// The CLSIDs are in the braced upper-case form compared against ComponentInfo.Guid.
        /// </summary>
        private const string PlayerClsid = "{39B1D6D5-A66A-463F-8C8D-FE30266BA373}";
        private const string RecorderClsid = "{E1DA3D5D-FAA6-418E-9E33-0F441504DE42}";
        private static readonly string LibraryFile = typeof(VideoDxPlayerLib.VideoDxPlayer).Assembly.Location;

        public ComExplorerTests()
        {
            // Each test gets a new, uniquely named folder under the temporary path.
            ComExplorer.assemblyStoreFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        [Fact]
        public void GetInformationRejectsWhatItCannotFind()
        {
            // An empty GUID is rejected with this exact message before any lookup.
            Assert.Equal("Не задан CLSID/GUID", Assert.Throws<Exception>(() => ComExplorer.GetInformation(Guid.Empty, "1.0")).Message);
            Assert.Contains("не найден", Assert.Throws<Exception>(() => ComExplorer.GetInformation(Guid.NewGuid(), "1.0")).Message);
            // A missing file surfaces as FileNotFoundException rather than the generic Exception.
            Assert.Throws<FileNotFoundException>(() => ComExplorer.GetInformation(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ocx")));
        }

        [Fact]
        public void GetInformationReadsTheLibraryOnce()
        {
            TypeLibInfo tli = ComExplorer.GetInformation(LibraryFile);
            Assert.Equal("VideoDxPlayerLib", tli.Name);
            Assert.Equal(new Guid(LibraryGuid), tli.ID);
            // The version is major.minor of the assembly version.
            Assert.Equal("1.0", tli.Version);
            Assert.Equal(LibraryFile, tli.Path);
            // Components are the Ax wrapper types, with the library's own class as OriginalType.
            ComponentInfo player = tli.Components.Single(c => c.ComponentType.FullName == "AxVideoDxPlayerLib.AxVideoDxPlayer");
            Assert.Equal(PlayerClsid, player.Guid);
            Assert.Equal("VideoDxPlayerLib.VideoDxPlayer", player.OriginalType.FullName);
            Assert.Equal("AxVideoDxPlayerEventMulticaster", player.EventMulticaster.Name);
            Assert.Contains(player.Events, e => e.Name == "Started");
            Assert.Contains(player.Properties, p => p.Name == "FileName");
            // Caption has a setter because set_Caption exists; Marker has only get_Marker.
            Assert.NotNull(player.IndexProperties.Single(p => p.ShortName == "Caption").MethodSet);
            Assert.Null(player.IndexProperties.Single(p => p.ShortName == "Marker").MethodSet);
            // get_Chapter, indexed by a string, is not reported as an indexed property.
            Assert.DoesNotContain(player.IndexProperties, p => p.ShortName == "Chapter");
            // A second read of the same file returns the very same object.
            Assert.Same(tli, ComExplorer.GetInformation(LibraryFile));
        }

        [Fact]
        public void GetInformationWithAClsidGivesThatClassAlone()
        {
            // Passing a CLSID narrows the components to that one class.
            ComponentInfo recorder = ComExplorer.GetInformation(LibraryFile, new Guid(RecorderClsid)).Components.Single();
            Assert.Equal(RecorderClsid, recorder.Guid);
            Assert.Equal("VideoDxPlayerLib.VideoDxRecorder", recorder.OriginalType.FullName);
        }

        [Fact]
        public void GetInformationFindsALibraryOrAClassInTheRegistry()
        {
            string typeLibKey = @"TypeLib\" + LibraryGuid, classKey = @"CLSID\" + RecorderClsid;
            try
            {
                // These keys are written under HKEY_CLASSES_ROOT, so the test needs rights to
                // change it.
                Registry.ClassesRoot.CreateSubKey(typeLibKey + @"\1.0\0\win32").SetValue("", LibraryFile);
                Registry.ClassesRoot.CreateSubKey(classKey + @"\InprocServer32").SetValue("", LibraryFile);
                // Lookup by library GUID and version gives the same four components as reading the
                // file.
                Assert.Equal(4, ComExplorer.GetInformation(new Guid(LibraryGuid), "1.0").Components.Length);
                Assert.Equal(RecorderClsid, ComExplorer.GetInformation(new Guid(RecorderClsid), "1.0").Components.Single().Guid);
            }
            finally
            {
                // With false, DeleteSubKeyTree does not throw for a missing key, so cleanup works
                // even if creation failed partway.
                Registry.ClassesRoot.DeleteSubKeyTree(typeLibKey, false);
                Registry.ClassesRoot.DeleteSubKeyTree(classKey, false);
            }
        }

        [Fact]
        public void FunComExplorerReportsTheTreeThroughTheCallbacks()
        {
            // Each callback records its node's path and returns it as the handle of what lies under it.
            List<string> tree = new List<string>();
            // The handle is the node's index in the list, and -1 marks the root. The library node
            // is index 0, so a class called with h = 0 gets the path "VideoDxPlayerLib
            // {B2462F37-...} 4/" followed by its own text.
            Func<int, string, int> add = (hParent, node) => { tree.Add((hParent < 0 ? "" : tree[hParent] + "/") + node); return tree.Count - 1; };
            ComExplorer.pFunOnDLL = (file, guid, version, name, nClass) => add(-1, name + " " + guid + " " + nClass);
            ComExplorer.pFunOnClass = (h, i, sTypeBase, sTypeNet, sCLSID, nEvents, nProps, nIndexedProps) => add(h, sTypeNet + " " + sTypeBase);
            ComExplorer.pFunOnEvent = (h, i, sNameBase, sNameNet, sTypeNet, Flags, nArgs) => add(h, sNameNet + " " + sNameBase + " " + Flags);
            ComExplorer.pFunOnParam = (h, i, sName, sType, flByRef, nFields) => add(h, sName + " " + sType);
            ComExplorer.pFunOnField = (h, i, sName, sType, sInfoName, flCanReadWrite) => add(h, sInfoName + " " + flCanReadWrite);
            ComExplorer.pFunOnProperty = (h, i, sName, sType, flagRW, nIndex) => add(h, sName + " " + flagRW);
            ComExplorer.pFunOnPropertyIndex = (h, i, sName, sType) => add(h, sName + " " + sType);
            Assert.Equal(4, ComExplorer.FunComExplorer(LibraryFile, "", ""));
            string player = "VideoDxPlayerLib " + LibraryGuid + " 4/AxVideoDxPlayerLib.AxVideoDxPlayer VideoDxPlayerLib.VideoDxPlayer/";
            // Started keeps its base name and flag 1. Its parameter e of type StartedEvent has the
            // writable field e.FileName.
            Assert.Contains(player + "Started Started 1/e VideoDxPlayerLib.StartedEvent/e.FileName 1", tree);
            // Click has an empty base name, hence two spaces, and flag 0, so it comes from a base
            // of the wrapper.
            Assert.Contains(player + "Click  0", tree);
            // 3 means readable and writable.
            Assert.Contains(player + "FileName 3", tree);
            Assert.Contains(player + "Caption System.String", tree);
        }

        [Fact]
        public void FunComExplorerReturnsMinusOneForAMissingFile()
        {
            // A missing file comes back as -1 rather than an exception.
            Assert.Equal(-1, ComExplorer.FunComExplorer(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ocx"), "", ""));
        }

        [Fact]
        public void MainPrintsUsageOrTheTree()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Console output is captured here and restored in finally so later tests are
            // unaffected.
            Console.SetOut(output);
            try
            {
                Assert.Equal(1, Main());
                Assert.Equal(0, Main(LibraryFile));
            }
            finally
            {
                Console.SetOut(console);
            }
            // Class lines are indented two spaces and field lines eight, depths 1 and 4; the
            // recorder is component index 2.
            Assert.Contains("\n  Class: 2, VideoDxPlayerLib.VideoDxRecorder, AxVideoDxPlayerLib.AxVideoDxRecorder, " + RecorderClsid, output.ToString());
            Assert.Contains("\n        Field: 0, FileName, System.String, e.FileName, 1", output.ToString());
        }

        private static object Main(params string[] args)
        {
            // Program.Main is private, so it is reached through the assembly's entry point, and
            // its int result comes back boxed.
            return typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }
    }
}
