using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace RDCM {
  /// <summary>
  /// Keeps AppData in providers.txt beside the program, or under ApplicationData where that folder
  /// can't be written. The file is UTF-8, one record a line with its fields split by a tab: first
  /// the theme, the active name and the exe path, then a line per provider with its name and
  /// config string.
  /// </summary>
  public static class Storage {
    const string FileName = "providers.txt";
    public static readonly string ExeDir = AppDomain.CurrentDomain.BaseDirectory;
    static string AppDir() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RustDeskConfigManager"); }
    public static AppData Load() {
      AppData d = new AppData();
      try {
        string path = Path.Combine(ExeDir, FileName);
        if (!File.Exists(path)) path = Path.Combine(AppDir(), FileName);
        if (!File.Exists(path)) return d;
        string[] lines = File.ReadAllLines(path, Encoding.UTF8);
        for (int i = 0; i < lines.Length; i++) {
          string[] f = lines[i].Split('\t');
          if (i == 0) { d.Theme = f[0]; d.Active = f.Length > 1 ? f[1] : ""; d.ExePath = f.Length > 2 ? f[2] : ""; }
          else if (f.Length >= 2 && f[0].Length > 0) d.Providers.Add(new Provider { Name = f[0], ConfigString = f[1] });
        }
      } catch (Exception ex) { Diag.Error("load", ex); }
      return d;
    }
    public static void Save(AppData d) {
      StringBuilder sb = new StringBuilder();
      sb.Append(Clean(d.Theme)).Append('\t').Append(Clean(d.Active)).Append('\t').Append(Clean(d.ExePath)).Append("\r\n");
      foreach (Provider p in d.Providers) sb.Append(Clean(p.Name)).Append('\t').Append(Clean(p.ConfigString)).Append("\r\n");
      // The first folder that can be written wins.
      foreach (string dir in new string[] { ExeDir, AppDir() }) {
        try { Directory.CreateDirectory(dir); File.WriteAllText(Path.Combine(dir, FileName), sb.ToString(), new UTF8Encoding(false)); return; }
        catch (Exception ex) { Diag.Error("save to " + dir, ex); }
      }
    }
    /// <summary>
    /// A value as it is stored: tabs and line breaks would split its record, so they are taken
    /// out.
    /// </summary>
    public static string Clean(string s) { return s == null ? "" : Regex.Replace(s, "[\t\r\n]", "").Trim(); }
  }
}
