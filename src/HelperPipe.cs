/*
 * Implements the server side of the helper pipe. Each ServeOne call creates one pipe instance,
 * blocks until a client connects, then hands the connection to the thread pool. A caller looping
 * on ServeOne can therefore accept the next client while earlier ones are still being served.
 * HandleConnection reads one length-capped request line under a 15-second timer, then runs the
 * handler under a shared lock so that handlers run one at a time. It writes a single reply line
 * and waits for the client to read it before disconnecting. Poke connects briefly so that a
 * blocked WaitForConnection returns during shutdown.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace RDCM
{
    // لوله‌ی نام‌دار محلی بین برنامه و سرویس کمکی
    public static class HelperPipe
    {
        public const string PipeName = "RDCMHelperPipe";

        private static NamedPipeServerStream CreateStream()
        {
            // The access list below is applied only on Windows NT; elsewhere the pipe uses default
            // security.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // The Deny rule for the network group keeps remote callers out even though they
                // also match the authenticated-users allow rule.
                PipeSecurity sec = new PipeSecurity();
                // نشست‌های شبکه هرگز دسترسی ندارند
                sec.AddAccessRule(new PipeAccessRule(
                    new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
                    PipeAccessRights.FullControl, AccessControlType.Deny));
                // کاربران تأییدشده: فقط خواندن و نوشتن
                sec.AddAccessRule(new PipeAccessRule(
                    new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                    PipeAccessRights.ReadWrite, AccessControlType.Allow));
                sec.AddAccessRule(new PipeAccessRule(
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    PipeAccessRights.FullControl, AccessControlType.Allow));
                sec.AddAccessRule(new PipeAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                    PipeAccessRights.FullControl, AccessControlType.Allow));
                // Allows up to 20 pipe instances at once, in byte mode, with 4096-byte buffers.
                return new NamedPipeServerStream(PipeName, PipeDirection.InOut, 20,
                    PipeTransmissionMode.Byte, PipeOptions.None, 4096, 4096, sec);
            }
            return new NamedPipeServerStream(PipeName, PipeDirection.InOut, 20,
                PipeTransmissionMode.Byte);
        }

        /// <summary>
        /// Serialises handler calls across thread-pool threads.
        /// </summary>
        private static readonly object Gate = new object();

        // یک اتصال را در پس‌زمینه پردازش می‌کند تا حلقه‌ی اصلی در دسترس بماند
        public static void ServeOne(Func<string, string> handler)
        {
            NamedPipeServerStream stream = CreateStream();
            try
            {
                // If waiting fails, the stream is disposed here because it has not yet been handed
                // to a worker, and the exception reaches the caller's loop.
                stream.WaitForConnection();
            }
            catch
            {
                stream.Dispose();
                throw;
            }
            // From here on, HandleConnection owns the stream and disposes it in its finally block.
            ThreadPool.QueueUserWorkItem(delegate
            {
                HandleConnection(stream, handler);
            });
        }

        // خواندن محدود: بی‌پایان نمی‌ماند و حجم را کنترل می‌کند
        private static string ReadLimited(StreamReader r, int max)
        {
            StringBuilder sb = new StringBuilder();
            // Reading stops at a newline or end of stream, and a carriage return is dropped so
            // both CRLF and LF endings work; the result holds at most max + 1 characters.
            while (sb.Length <= max)
            {
                int c = r.Read();
                if (c < 0 || c == '\n') break;
                if (c != '\r') sb.Append((char)c);
            }
            return sb.ToString();
        }

        private static void HandleConnection(NamedPipeServerStream stream, Func<string, string> handler)
        {
            try
            {
                string request;
                // سقف زمان برای کلاینت ناقص یا قفل‌شده
                using (new Timer(delegate { try { stream.Dispose(); } catch { } }, null, 15000, Timeout.Infinite))
                {
                    StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                    request = ReadLimited(reader, 4096);
                }
                string reply;
                lock (Gate)
                {
                    // درخواست‌ها یکی‌یکی اجرا می‌شوند
                    reply = handler(request);
                }
                // Replies are also written without a byte order mark.
                StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false));
                writer.AutoFlush = true;
                writer.WriteLine(reply);
                // تا وقتی کلاینت داده‌ها را نخوانده، لوله به هم نمی‌خورد
                stream.WaitForPipeDrain();
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so only this connection ends.
                Diag.Error("pipe connection", ex);
            }
            finally
            {
                // Each cleanup step has its own try, so a failure in Disconnect does not skip
                // Dispose, and a stream already disposed by the timer causes no further error.
                try { stream.Disconnect(); } catch { }
                try { stream.Dispose(); } catch { }
            }
        }

        // برای آزاد کردن انتظار اتصال هنگام توقف سرویس
        public static void Poke()
        {
            try
            {
                using (NamedPipeClientStream c = new NamedPipeClientStream(".", PipeName,
                    PipeDirection.InOut))
                {
                    // Any connection failure is ignored, because the only purpose is to wake a
                    // pending WaitForConnection.
                    c.Connect(500);
                }
            }
            catch { }
        }
    }
}
