using System.Diagnostics;
using System.IO;
using System.Linq;
using RDCM;
using Xunit;

namespace RDCM.Tests
{
    public class HelperTests : TestEnv
    {
        [Fact]
        public void InstallAndUninstallSwitchesReportTheFailingStep()
        {
            string exe = Path.Combine(Storage.ExeDir, "RustDeskConfigManager.exe");
            foreach (string arg in new[] { "--install", "--uninstall" })
            {
                using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arg) { UseShellExecute = false }))
                {
                    p.WaitForExit();
                    Assert.Equal(1, p.ExitCode);
                }
                Assert.Equal("stop service: The method or operation is not implemented.", HelperInstaller.LastLogLine());
            }
        }
    }
}
