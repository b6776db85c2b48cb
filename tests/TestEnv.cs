using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using RDCM;
using Xunit;

// The tests share providers.txt beside the program and the forms' message loop, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RDCM.Tests
{
    /// <summary>
    /// Each test starts with no providers.txt, and with ApplicationData (XDG_CONFIG_HOME under Mono)
    /// in a folder of its own, which it removes at the end with every form it opened.
    /// </summary>
    public abstract class TestEnv : IDisposable
    {
        protected readonly string AppDataDir = Path.Combine(Path.GetTempPath(), "rdcm-test-" + Guid.NewGuid().ToString("N"));
        protected static string DataFile { get { return Path.Combine(Storage.ExeDir, "providers.txt"); } }
        protected string TomlFile { get { return Path.Combine(AppDataDir, "RustDesk", "config", "RustDesk2.toml"); } }

        protected TestEnv()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppDataDir);
            Delete(DataFile);
        }

        public void Dispose()
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
            Delete(DataFile);
            Delete(AppDataDir);
        }

        static void Delete(string path)
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
            else File.Delete(path);
        }

        /// <summary>A config string as a provider hands it out: base64 of the JSON, reversed.</summary>
        protected static string Cfg(string host, string relay = "", string api = "", string key = "")
        {
            string json = "{\"host\":\"" + host + "\",\"relay\":\"" + relay + "\",\"api\":\"" + api + "\",\"key\":\"" + key + "\"}";
            char[] c = Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').ToCharArray();
            Array.Reverse(c);
            return new string(c);
        }

        protected static void SaveProviders(string theme, string active, params string[] nameAndConfig)
        {
            var d = new AppData { Theme = theme, Active = active };
            for (int i = 0; i < nameAndConfig.Length; i += 2) d.Providers.Add(new Provider { Name = nameAndConfig[i], ConfigString = nameAndConfig[i + 1] });
            Storage.Save(d);
        }

        protected static T Get<T>(object owner, string field)
        {
            return (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        protected static void Click(Control c)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
        }

        protected static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        /// <summary>Opens the main window as the program does and lets its late start-up run.</summary>
        protected static MainForm Open()
        {
            var f = new MainForm();
            f.Show();
            Until(() => Get<TLabel>(f, "lblHelper").Text.Length > 0);
            return f;
        }

        /// <summary>Acts on the first open window that fits, once a modal dialog's own loop shows it.</summary>
        protected static void WhenOpen(Func<Form, bool> fits, Action<Form> act)
        {
            var t = new Timer { Interval = 50 };
            t.Tick += delegate
            {
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && fits(x));
                if (f == null) return;
                t.Stop();
                t.Dispose();
                act(f);
            };
            t.Start();
        }

        protected static void Until(Func<bool> done)
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(sw.Elapsed.TotalSeconds < 20, "timed out");
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }
    }
}
