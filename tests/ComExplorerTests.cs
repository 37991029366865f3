using System;
using System.IO;
using ComExplorerNamespace;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ComExplorerTests
{
    // ComExplorer's callbacks and cache are static: the tests run one at a time.
    public class ComExplorerTests
    {
        [Fact]
        public void GetInformationRejectsWhatItCannotFind()
        {
            Assert.Equal("Не задан CLSID/GUID", Assert.Throws<Exception>(() => ComExplorer.GetInformation(Guid.Empty, "1.0")).Message);
            Assert.Contains("не найден", Assert.Throws<Exception>(() => ComExplorer.GetInformation(Guid.NewGuid(), "1.0")).Message);
            Assert.Throws<FileNotFoundException>(() => ComExplorer.GetInformation(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ocx")));
        }

        [Fact]
        public void FunComExplorerReturnsMinusOneForAMissingFile()
        {
            Assert.Equal(-1, ComExplorer.FunComExplorer(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ocx"), "", ""));
        }

        [Fact]
        public void MainWithoutArgumentsPrintsUsage()
        {
            Assert.Equal(1, typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }));
        }
    }
}
