using System;
using System.ServiceProcess;
using System.Windows.Forms;

namespace RDCM
{
    public static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            string arg = args.Length > 0 ? args[0] : "";
            // Run elevated by MainForm or by an admin's script; the exit code is 0 for success.
            if (arg == "--install") return HelperInstaller.Install();
            if (arg == "--uninstall") return HelperInstaller.Uninstall();
            // Install and uninstall return before this, so they leave the temp log as it was and
            // write only install.log.
            Diag.Init();
            // The command line that HelperInstaller registers for the service.
            if (arg == "--service") { ServiceBase.Run(new HelperService()); return 0; }
            Application.EnableVisualStyles();
            // Exceptions on the UI thread go to ThreadException and are shown, not left to end the
            // process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => ShowError(e.Exception);
            try { Application.Run(new MainForm()); }
            catch (Exception ex) { ShowError(ex); return 1; }
            return 0;
        }

        private static void ShowError(Exception ex)
        {
            Diag.Error("ui", ex);
            MessageBox.Show(ex.ToString(), "خطای غیرمنتظره", MessageBoxButtons.OK, MessageBoxIcon.Error,
                MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
        }
    }
}
