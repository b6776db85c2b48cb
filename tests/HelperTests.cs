using System.Diagnostics;
using System.IO;
using System.Linq;
using RDCM;
using Xunit;

namespace RDCM.Tests
{
    public class HelperTests : TestEnv
    {
        class StartedService : HelperService
        {
            public void Start() { OnStart(null); }
            public void End() { OnStop(); }
        }

        /// <summary>
        /// Mono's pipes drop a connection that comes while the service is between two pipe
        /// instances, where Windows makes the client wait, so a dropped call is made again.
        /// </summary>
        static string Call(string request)
        {
            string reply = null, error = null;
            for (int i = 0; i < 5 && !HelperClient.Call(request, 3000, out reply, out error); i++) System.Threading.Thread.Sleep(100);
            Assert.True(reply != null, error);
            return reply;
        }

        [Fact]
        public void ServiceAnswersPingAndRefusesBadRequestsOverThePipe()
        {
            var service = new StartedService();
            service.Start();
            try
            {
                string version;
                Assert.True(HelperClient.Ping(out version));
                Assert.Equal("1.4.0", version);
                Assert.Equal("ERR\tدرخواست خالی", Call(""));
                Assert.Equal("ERR\tدرخواست نامعتبر", Call("HELLO"));
                Assert.Equal("ERR\tرشته کانفیگ خالی است.", Call("APPLY\t\t1"));
            }
            finally { service.End(); }
        }

        static int[] Clients() { return Process.GetProcessesByName("rustdesk").Select(p => p.Id).ToArray(); }

        [Fact]
        public void ApplyClosesAndRestartsTheRunningClient()
        {
            string exe = Path.Combine(AppDataDir, "rustdesk.exe");
            Directory.CreateDirectory(AppDataDir);
            File.Copy(Path.Combine(Storage.ExeDir, "rustdesk.exe"), exe);
            Process standIn = Process.Start("mono", "\"" + exe + "\"");
            try
            {
                Until(() => Clients().Length == 1);
                int first = Clients()[0];
                ServerConfig c; string err;
                ConfigService.TryDecode(Cfg("h.example.net"), out c, out err);
                ApplyResult r = ConfigService.Apply(c, "", exe, true);
                Assert.Equal("کانفیگ با موفقیت اعمال شد.", r.Message);
                Assert.True(File.Exists(TomlFile));
                Assert.True(standIn.WaitForExit(10000));
                Until(() => Clients().Length == 1 && Clients()[0] != first);

                r = ConfigService.Apply(c, "", exe, false);
                Assert.Equal("کانفیگ با موفقیت اعمال شد. RustDesk در حال اجراست؛ برای دیدن تغییرات آن را ببندید و دوباره باز کنید.", r.Message);
            }
            finally
            {
                foreach (int id in Clients()) Process.GetProcessById(id).Kill();
                if (!standIn.HasExited) standIn.Kill();
                Until(() => Clients().Length == 0);
            }
        }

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
