// A plain stand-in for the remote-desktop client (rustdesk.exe) that this program configures, for
// machines that don't have it. It does the host's part only: it runs until it is killed, so that
// ConfigService.Apply has a client to find, close and start again.
using System.Diagnostics;
using System.IO;
using System.Threading;

static class Program
{
    static void Main()
    {
        Process self = Process.GetCurrentProcess();
        // Under Mono a process bears the runtime's name (mono-sgen), and the client is found by the
        // name "rustdesk"; so the stand-in runs itself again under a copy of the runtime by that name,
        // and waits for that copy, so that it ends when the copy is killed.
        if (Path.GetFileNameWithoutExtension(self.MainModule.FileName) != "rustdesk")
        {
            string exe = typeof(Program).Assembly.Location;
            string runtime = Path.Combine(Path.GetDirectoryName(exe), "rustdesk");
            if (!File.Exists(runtime)) File.Copy(self.MainModule.FileName, runtime);
            Process.Start(new ProcessStartInfo(runtime, "\"" + exe + "\"") { UseShellExecute = false }).WaitForExit();
            return;
        }
        Thread.Sleep(Timeout.Infinite);
    }
}
