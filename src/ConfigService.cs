/*
 * Turns a pasted configuration string into a checked ServerConfig and writes it into
 * RustDesk2.toml files. The user's roaming profile always gets a copy. When a RustDesk service or
 * its LocalService profile folder exists, that service profile gets one too. TryDecode has to
 * succeed first. Apply then finds the executable and, if asked to restart, kills running RustDesk
 * processes. It writes the user file, then updates the service profile either directly through
 * SystemApply when elevated or by handing the raw string to HelperClient. It returns an
 * ApplyResult with a message for the user.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Security.Principal;
using System.ServiceProcess;

namespace RDCM {
  /// <summary>
  /// Reports whether the current Windows identity is in the built-in Administrators role; any
  /// failure while checking counts as not elevated.
  /// </summary>
  public static class AdminAuth {
    public static bool IsProcessAdmin() {
      try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
      catch { return false; }
    }
  }
  public static class ConfigService {
    const string ServiceName = "RustDesk";
    /// <summary>
    /// Decoding reverses the cleaned text, maps '-' and '_' back to '+' and '/', pads with '=' and
    /// reads the Base64 bytes as UTF-8 JSON. Any exception, such as invalid Base64, lands in the
    /// catch with the generic error, and cfg stays null whenever false is returned.
    /// </summary>
    public static bool TryDecode(string input, out ServerConfig cfg, out string error) {
      cfg = null; error = string.Empty;
      try {
        // All whitespace is removed, not only trimmed, so a string broken across lines still
        // decodes; surrounding double quotes are stripped as well.
        string t = Regex.Replace(input ?? string.Empty, @"\s+","").Trim('"');
        if (t.Length == 0) { error = "رشته کانفیگ خالی است."; return false; }
        char[] c = t.ToCharArray(); Array.Reverse(c);
        string b = new string(c).Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four: a 10-character string gives (4 - 10 % 4) % 4 = 2 and becomes
        // 12 characters, while a length of 12 gives (4 - 0) % 4 = 0.
        b = b.PadRight(b.Length + (4 - b.Length % 4) % 4, '=');
        string j = Encoding.UTF8.GetString(Convert.FromBase64String(b));
        ServerConfig r = new ServerConfig();
        // Missing keys come back as empty strings, so only host is required.
        r.Host = JsonString(j, "host"); r.Relay = JsonString(j, "relay"); r.Api = JsonString(j, "api"); r.Key = JsonString(j, "key");
        if (r.Host.Length == 0) { error = "در رشته کانفیگ آدرس سرور پیدا نشد."; return false; }
        // None of the four patterns admit a single quote, which WriteToml uses to delimit every
        // value it writes.
        if (!Regex.IsMatch(r.Host, @"^[A-Za-z0-9._:\-\[\]]+$")) { error = "آدرس سرور نامعتبر است."; return false; }
        if (r.Relay.Length > 0 && !Regex.IsMatch(r.Relay, @"^[A-Za-z0-9._:\-\[\]]+$")) { error = "آدرس ریلی نامعتبر است."; return false; }
        if (r.Api.Length > 0 && !Regex.IsMatch(r.Api, @"^https?://[^\s']+$")) { error = "آدرس API نامعتبر است."; return false; }
        if (r.Key.Length > 0 && !Regex.IsMatch(r.Key, @"^[A-Za-z0-9+/=_\-]+$")) { error = "کلید عمومی نامعتبر است."; return false; }
        cfg = r; return true;
      } catch { error = "رشته کانفیگ معتبر نیست."; return false; }
    }
    /// <summary>
    /// Takes the first "name": "value" pair found by a regular expression. The value group accepts
    /// backslash escapes, but only \/, \" and \\ are unescaped afterwards. A missing key returns an
    /// empty string.
    /// </summary>
    static string JsonString(string json, string name) {
      Match m = Regex.Match(json, "\"" + name + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
      if (!m.Success) return string.Empty;
      return m.Groups[1].Value.Replace("\\/", "/").Replace("\\\"", "\"").Replace("\\\\", "\\");
    }

    // ---------- apply ----------
    static string UserDir() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ServiceName, "config"); }
    static string ServiceDir() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "ServiceProfiles", "LocalService", "AppData", "Roaming", ServiceName, "config"); }
    /// <summary>
    /// Returns the first candidate that exists: the saved path, rustdesk.exe beside this program,
    /// Program Files, the ProgramW6432 folder and local app data. Empty candidates and lookup
    /// errors are skipped; null means none was found.
    /// </summary>
    public static string FindRustDesk(string saved) {
      string[] cand = new string[] { saved, Path.Combine(Storage.ExeDir, "rustdesk.exe"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"RustDesk\rustdesk.exe"),
        Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432") ?? string.Empty, @"RustDesk\rustdesk.exe"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"RustDesk\rustdesk.exe") };
      foreach (string c in cand) { try { if (!string.IsNullOrEmpty(c) && File.Exists(c)) return c; } catch { } }
      return null;
    }
    public static bool ServiceInstalled() {
      try { foreach (ServiceController sc in ServiceController.GetServices()) if (string.Equals(sc.ServiceName, ServiceName, StringComparison.OrdinalIgnoreCase)) return true; }
      catch { }
      return false;
    }
    /// <summary>
    /// Either an installed service or an existing service-profile config folder means the service
    /// copy must be written too.
    /// </summary>
    public static bool NeedsAdmin() { return ServiceInstalled() || Directory.Exists(ServiceDir()); }

    public static ApplyResult Apply(ServerConfig cfg, string cfgString, string exePath, bool restart) {
      string exe = null;
      try {
        exe = FindRustDesk(exePath);
        // Checked before KillAll so the final message can tell the user to reopen a running
        // RustDesk when restart is false.
        bool wasRunning = Process.GetProcessesByName("rustdesk").Length > 0;
        if (restart) KillAll();
        // The user-profile file is written before any service step, so it is updated even when
        // that step fails.
        WriteToml(UserDir(), cfg);
        bool svc = NeedsAdmin();
        if (svc) {
          if (AdminAuth.IsProcessAdmin()) SystemApply(cfg, restart);
          else {
            string err; bool needInstall;
            // The unparsed config string goes to the helper. On failure RustDesk is relaunched
            // first, because KillAll may already have stopped it, and NeedsHelper is set when the
            // helper is not installed.
            if (!HelperClient.Apply(cfgString, restart, out err, out needInstall)) {
              StartRustDesk(exe, restart);
              return new ApplyResult(false, (needInstall ? "سرویس کمکی در دسترس نیست. آن را از بخش تنظیمات نصب کنید."
                : "اعمال روی سرویس RustDesk ناموفق بود: " + err)) { NeedsHelper = needInstall };
            }
          }
        }
        StartRustDesk(exe, restart);
        string msg = "کانفیگ با موفقیت اعمال شد.";
        if (svc) msg += " (سرویس RustDesk هم به\u200Cروز شد)";
        if (restart && exe == null) msg += " فایل rustdesk.exe پیدا نشد؛ برنامه را دستی باز کنید.";
        else if (!restart && wasRunning) msg += " RustDesk در حال اجراست؛ برای دیدن تغییرات آن را ببندید و دوباره باز کنید.";
        return new ApplyResult(true, msg);
      } catch (Exception ex) { Diag.Error("Apply", ex); StartRustDesk(exe, restart); return new ApplyResult(false, "خطا در اعمال کانفیگ: " + ex.Message); }
    }
    /// <summary>
    /// Launch errors are logged and not thrown, so Apply can call this from its failure paths
    /// without raising a second exception.
    /// </summary>
    static void StartRustDesk(string exe, bool restart) {
      if (!restart || exe == null) return;
      try { Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) }); }
      catch (Exception ex) { Diag.Error("start rustdesk", ex); }
    }

    /// <summary>
    /// If the service can't be opened, isn't running or restart is false, only the service-profile
    /// file is written. Otherwise it stops the service with a 25-second wait, kills leftover
    /// processes, writes the file and starts the service again once it is stopped.
    /// </summary>
    public static void SystemApply(ServerConfig cfg, bool restart) {
      ServiceController sc = null; bool running = false;
      try { sc = new ServiceController(ServiceName); running = sc.Status != ServiceControllerStatus.Stopped; }
      catch (InvalidOperationException) { sc.Dispose(); sc = null; }
      using (sc) {
        if (sc != null && running && restart) {
          try { sc.Stop(); sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(25)); }
          catch (Exception ex) { Diag.Error("stop service", ex); }
        }
        if (restart) KillAll();
        WriteToml(ServiceDir(), cfg);
        if (sc != null && running && restart) {
          sc.Refresh();
          // A timeout or start failure here is not caught and propagates to the caller, which in
          // Apply is its catch block.
          if (sc.Status == ServiceControllerStatus.Stopped) { sc.Start(); sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(25)); }
        }
      }
    }
    /// <summary>
    /// Each process gets up to 3 seconds to exit; processes that can't be killed are ignored.
    /// </summary>
    static void KillAll() {
      foreach (Process p in Process.GetProcessesByName("rustdesk")) { try { p.Kill(); p.WaitForExit(3000); } catch { } }
    }
    static void WriteToml(string dir, ServerConfig cfg) {
      Directory.CreateDirectory(dir);
      string path = Path.Combine(dir, "RustDesk2.toml");
      // An existing .bak is never overwritten, so it keeps the file as it was before the first
      // apply.
      if (File.Exists(path) && !File.Exists(path + ".bak")) File.Copy(path, path + ".bak");
      string hostPort = cfg.Host.Contains(":") ? cfg.Host : cfg.Host + ":21116";
      string relay = cfg.Relay.Length == 0 ? cfg.Host : cfg.Relay;
      StringBuilder sb = new StringBuilder();
      sb.Append("rendezvous_server = '").Append(hostPort).Append("'\r\n");
      sb.Append("nat_type = 1\r\n");
      sb.Append("serial = 0\r\n\r\n");
      sb.Append("[options]\r\n");
      sb.Append("custom-rendezvous-server = '").Append(cfg.Host).Append("'\r\n");
      sb.Append("relay-server = '").Append(relay).Append("'\r\n");
      if (cfg.Api.Length > 0) sb.Append("api-server = '").Append(cfg.Api).Append("'\r\n");
      // The key line is written even when the key is empty, as key = ''.
      sb.Append("key = '").Append(cfg.Key).Append("'\r\n");
      // Written as UTF-8 without a byte-order mark, with CRLF line endings.
      File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }
  }
}
