using System;
using System.ServiceProcess;
using System.Threading;

namespace RDCM
{
    // اعمال تنظیمات روی RustDesk به دسترسی سیستم نیاز دارد. ویندوز اجازه نمی‌دهد
    // کاربر عادی از رمز ادمین استفاده کند، پس یک سرویس کمکی فقط همین کار را انجام می‌دهد.
    public class HelperService : ServiceBase
    {
        private Thread worker;
        private volatile bool stopping;

        public HelperService()
        {
            ServiceName = "RDCMHelper";
            CanStop = true;
            AutoLog = false;
        }

        /// <summary>
        /// Serving runs on a background thread so OnStart returns promptly to the service manager.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            Diag.Log("service start");
            stopping = false;
            worker = new Thread(Loop);
            worker.IsBackground = true;
            worker.Start();
        }

        protected override void OnStop()
        {
            stopping = true;
            // Poking unblocks a ServeOne stuck in WaitForConnection; without it the loop would not
            // see stopping.
            HelperPipe.Poke();   // انتظار برای اتصال را آزاد می‌کند
            Diag.Log("service stop");
        }

        private void Loop()
        {
            while (!stopping)
            {
                try
                {
                    HelperPipe.ServeOne(Handle);
                }
                catch (Exception ex)
                {
                    // Errors after a stop is requested end the loop. Otherwise a 1-second pause
                    // keeps a persistent failure from spinning.
                    if (stopping) { break; }
                    Diag.Error("pipe loop", ex);
                    Thread.Sleep(1000);
                }
            }
        }

        private static string Handle(string line)
        {
            try
            {
                // Replies are always "OK" or "ERR" followed by a tab and text, on a single line.
                if (string.IsNullOrEmpty(line)) return "ERR\tدرخواست خالی";
                string[] p = line.Split('\t');
                if (p[0] == "PING") return "OK\t1.4.0";

                if (p[0] == "APPLY" && p.Length >= 3)
                {
                    ServerConfig srv;
                    string err;
                    // خود سرویس هم دوباره اعتبارسنجی می‌کند: به کلاینت اعتمادی نیست
                    if (!ConfigService.TryDecode(p[1], out srv, out err)) return "ERR\t" + err;
                    // The third field equal to "1" means restart; any other value means no
                    // restart.
                    ConfigService.SystemApply(srv, p[2] == "1");
                    Diag.Log("applied config for host " + srv.Host);
                    return "OK\tdone";
                }
                return "ERR\tدرخواست نامعتبر";
            }
            catch (Exception ex)
            {
                Diag.Error("handle", ex);
                // Tabs and line breaks are replaced with spaces so the message cannot break the
                // single-line tab-separated reply.
                return "ERR\t" + ex.Message.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
            }
        }
    }
}
