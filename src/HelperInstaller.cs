using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace RDCM
{
    // نصب و حذف سرویس کمکی؛ با دسترسی ادمین و سوئیچ‌های --install و --uninstall اجرا می‌شود
    public static class HelperInstaller
    {
        private const string ServiceName = "RDCMHelper";
        private static string step;

        /// <summary>
        /// The elevated process may run as another account, whose %TEMP% the user's own process
        /// can't read, so the log lies in the machine-wide data folder that both reach.
        /// </summary>
        private static string LogPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RustDeskConfigManager", "install.log"); }
        }

        /// <summary>
        /// Only admins can write under Program Files, so no user can swap the file that the service
        /// runs as LocalSystem.
        /// </summary>
        private static string InstallDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RustDeskConfigManager"); }
        }

        public static int Install()
        {
            return Run("install", delegate
            {
                Step("stop service");
                bool exists = Stop();
                string src = typeof(HelperInstaller).Assembly.Location;
                string exe = Path.Combine(InstallDir, Path.GetFileName(src));
                Step("copy to " + exe);
                Directory.CreateDirectory(InstallDir);
                if (!string.Equals(src, exe, StringComparison.OrdinalIgnoreCase)) File.Copy(src, exe, true);
                Step(exists ? "configure service" : "create service");
                // sc.exe wants a space after each "name=", and the quoted path sits inside binPath.
                Sc((exists ? "config " : "create ") + ServiceName + " binPath= \"\\\"" + exe + "\\\" --service\" start= auto");
                Step("start service");
                using (ServiceController sc = new ServiceController(ServiceName))
                {
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                }
            });
        }

        public static int Uninstall()
        {
            return Run("uninstall", delegate
            {
                Step("stop service");
                if (Stop())
                {
                    Step("delete service");
                    Sc("delete " + ServiceName);
                }
                Step("remove " + InstallDir);
                if (Directory.Exists(InstallDir)) Directory.Delete(InstallDir, true);
            });
        }

        /// <summary>
        /// The last line of the installer's log, which after a failure is its reason; "" where there
        /// is none.
        /// </summary>
        public static string LastLogLine()
        {
            try
            {
                string[] lines = File.ReadAllLines(LogPath);
                if (lines.Length > 0) return lines[lines.Length - 1];
            }
            catch { }
            return "";
        }

        // سرویس را اگر نصب باشد متوقف می‌کند و می‌گوید نصب هست یا نه
        private static bool Stop()
        {
            using (ServiceController sc = new ServiceController(ServiceName))
            {
                ServiceControllerStatus st;
                try { st = sc.Status; }
                catch (InvalidOperationException) { return false; }
                if (st != ServiceControllerStatus.Stopped)
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                }
                return true;
            }
        }

        private static void Sc(string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("sc.exe", args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception("sc.exe " + p.ExitCode + ": " + output.Trim());
            }
        }

        /// <summary>
        /// Runs the steps and gives the exit code: 0 for success, or 1 after writing the failing
        /// step and its reason as the log's last line.
        /// </summary>
        private static int Run(string what, Action steps)
        {
            Log(what + " " + DateTime.Now);
            try
            {
                steps();
                Log(what + " done");
                return 0;
            }
            catch (Exception ex)
            {
                Log(step + ": " + ex.Message.Replace('\r', ' ').Replace('\n', ' '));
                return 1;
            }
        }

        private static void Step(string name)
        {
            step = name;
            Log(name);
        }

        private static void Log(string line)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                File.AppendAllText(LogPath, line + "\r\n");
            }
            catch { }
        }
    }
}
