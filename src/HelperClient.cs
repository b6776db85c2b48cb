/*
 * Implements the client side of a one-line request, one-line reply exchange with the RDCMHelper
 * service over the named pipe HelperPipe.PipeName. Call connects, writes one request line and
 * reads one reply line. Ping and Apply build tab-separated requests on top of Call and treat a
 * reply whose first field is "OK" as success. Apply checks State before connecting.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.ServiceProcess;
using System.Text;

namespace RDCM
{
    public enum HelperState { Running, Stopped, NotInstalled }

    // سمت کاربر عادی: ارتباط با سرویس کمکی از طریق لوله‌ی نام‌دار
    public static class HelperClient
    {
        public static HelperState State()
        {
            try
            {
                // Any exception while opening or querying the service, including a missing
                // service, is reported as NotInstalled; any status other than Running counts as
                // Stopped.
                using (ServiceController sc = new ServiceController("RDCMHelper"))
                {
                    return sc.Status == ServiceControllerStatus.Running ? HelperState.Running : HelperState.Stopped;
                }
            }
            catch
            {
                return HelperState.NotInstalled;
            }
        }

        // در صورت خطا مقدار false و توضیح خطا برمی‌گردد
        public static bool Call(string request, int connectTimeoutMs, out string reply, out string error)
        {
            reply = null; error = null;
            try
            {
                using (NamedPipeClientStream c = new NamedPipeClientStream(".", HelperPipe.PipeName, PipeDirection.InOut))
                {
                    // If no server instance accepts within the timeout, Connect throws the
                    // TimeoutException handled below.
                    c.Connect(connectTimeoutMs);
                    // UTF-8 without a byte order mark keeps the service's first read from starting
                    // with a BOM character.
                    StreamWriter w = new StreamWriter(c, new UTF8Encoding(false));
                    w.AutoFlush = true;
                    StreamReader r = new StreamReader(c, Encoding.UTF8);
                    w.WriteLine(request);
                    // Blocks until the service writes a line; null means the pipe closed before
                    // any reply arrived.
                    reply = r.ReadLine();
                    if (reply == null) { error = "پاسخی از سرویس کمکی دریافت نشد."; return false; }
                    return true;
                }
            }
            catch (System.TimeoutException)
            {
                error = "اتصال به سرویس کمکی برقرار نشد.";
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        public static bool Ping(out string version)
        {
            version = null;
            string reply, error;
            if (!Call("PING", 1500, out reply, out error)) return false;
            string[] p = reply.Split('\t');
            // A reply of "OK\t1.4.0" sets version to "1.4.0".
            if (p.Length >= 2 && p[0] == "OK") { version = p[1]; return true; }
            return false;
        }

        public static bool Apply(string configString, bool restart, out string error, out bool unavailable)
        {
            error = null;
            unavailable = false;
            // Returns early with unavailable set so callers can tell a missing service apart from
            // a rejected config.
            if (State() != HelperState.Running)
            {
                unavailable = true;
                error = "سرویس کمکی فعال نیست.";
                return false;
            }
            string reply;
            // The request is "APPLY", the config and "1" or "0" joined by tabs, so a tab or
            // newline inside the config would shift or split the fields.
            if (!Call("APPLY\t" + configString + "\t" + (restart ? "1" : "0"), 5000, out reply, out error))
            {
                // A connection or transport failure is also reported as unavailable.
                unavailable = true;
                return false;
            }
            string[] p = reply.Split('\t');
            if (p[0] == "OK") return true;
            // "ERR\tmessage" yields the message; a reply with no tab gets a generic Persian error.
            error = p.Length > 1 ? p[1] : "خطای نامشخص";
            return false;
        }
    }
}
