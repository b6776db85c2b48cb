using System.IO;
using System.Linq;
using RDCM;
using Xunit;

namespace RDCM.Tests
{
    public class StorageTests : TestEnv
    {
        [Fact]
        public void SavesToApplicationDataWhereTheProgramFolderCantBeWritten()
        {
            Directory.CreateDirectory(DataFile);
            SaveProviders("light", "Na\tme", "Na\tme", "c1", "Other\r\n", "c2");
            Assert.True(File.Exists(Path.Combine(AppDataDir, "RustDeskConfigManager", "providers.txt")));
            AppData d = Storage.Load();
            Assert.Equal("light", d.Theme);
            Assert.Equal("Name", d.Active);
            Assert.Equal(new[] { "Name:c1", "Other:c2" }, d.Providers.Select(p => p.Name + ":" + p.ConfigString));
        }
    }
}
