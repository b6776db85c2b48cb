using System.IO;
using System.Linq;
using System.Windows.Forms;
using RDCM;
using Xunit;

namespace RDCM.Tests
{
    public class MainFormTests : TestEnv
    {
        static readonly string A = Cfg("a.example.net", "relay.a.example.net", "https://api.a.example.net", "KeyA=");
        static readonly string B = Cfg("b.example.net:21200");

        static ProviderItem[] Items(MainForm f) { return Get<ProviderListBox>(f, "list").Items.Cast<ProviderItem>().ToArray(); }
        static string Status(MainForm f) { return Get<TLabel>(f, "lblStatus").Text; }

        static void Select(MainForm f, string name)
        {
            var list = Get<ProviderListBox>(f, "list");
            list.SelectedIndex = Items(f).ToList().FindIndex(i => i.Name == name);
        }

        static void FillProvider(Form dialog, string name, string config)
        {
            Get<DarkInput>(dialog, "inName").Text = name;
            Get<DarkInput>(dialog, "inConfig").Text = config;
            Click(Get<FlatButton>(dialog, "btnOk"));
        }

        [Fact]
        public void StartShowsSavedProvidersThemeAndActiveOne()
        {
            SaveProviders("light", "Beta", "Alpha", A, "Beta", B);
            MainForm f = Open();
            Assert.False(Theme.Dark);
            Assert.Equal(new[] { "Alpha", "Beta" }, Items(f).Select(i => i.Name));
            Assert.Equal(new[] { false, true }, Items(f).Select(i => i.IsActive));
            Assert.Equal("Beta", ((ProviderItem)Get<ProviderListBox>(f, "list").SelectedItem).Name);
            Assert.False(Get<TLabel>(f, "lblEmpty").Visible);
            Assert.False(Get<FlatButton>(f, "btnHelperRemove").Enabled);
            f.Dispose();

            File.Delete(DataFile);
            f = Open();
            Assert.True(Theme.Dark);
            Assert.True(Get<TLabel>(f, "lblEmpty").Visible);
            Assert.False(Get<ProviderListBox>(f, "list").Visible);
        }

        [Fact]
        public void AddListsTheProviderWithItsHostAndSavesIt()
        {
            MainForm f = Open();
            WhenOpen(d => d is AddProviderForm, d => FillProvider(d, " Alpha ", A + "\r\n"));
            Click(Get<FlatButton>(f, "btnAdd"));
            ProviderItem item = Items(f).Single();
            Assert.Equal("Alpha", item.Name);
            Assert.Equal("a.example.net", item.Host);
            Provider saved = Storage.Load().Providers.Single();
            Assert.Equal("Alpha", saved.Name);
            Assert.Equal(A, saved.ConfigString);
        }

        [Fact]
        public void SelectingAProviderShowsItsDetails()
        {
            SaveProviders("dark", "", "Alpha", A, "Beta", B);
            MainForm f = Open();
            Select(f, "Alpha");
            Assert.Equal(new[] { "a.example.net", "relay.a.example.net", "https://api.a.example.net", "KeyA=" },
                new[] { "inHost", "inRelay", "inApi", "inKey" }.Select(n => Get<DarkInput>(f, n).Text));
        }

        [Fact]
        public void EditRenamesAndKeepsTheActiveMark()
        {
            SaveProviders("dark", "Alpha", "Alpha", A, "Beta", B);
            MainForm f = Open();
            Select(f, "Alpha");
            WhenOpen(d => d is AddProviderForm, d => FillProvider(d, "Gamma", B));
            Click(Get<FlatButton>(f, "btnEdit"));
            AppData saved = Storage.Load();
            Assert.Equal("Gamma", saved.Active);
            Assert.Equal(new[] { "Gamma", "Beta" }, saved.Providers.Select(p => p.Name));
            Assert.Equal(B, saved.Providers[0].ConfigString);
            Assert.True(Items(f).Single(i => i.Name == "Gamma").IsActive);
            Assert.Equal("b.example.net:21200", Get<DarkInput>(f, "inHost").Text);
        }

        [Fact]
        public void DeleteAfterYesRemovesTheProviderAndItsActiveMark()
        {
            SaveProviders("dark", "Alpha", "Alpha", A, "Beta", B);
            MainForm f = Open();
            Select(f, "Alpha");
            WhenOpen(d => !(d is MainForm), d => All(d).OfType<Button>().Single(b => b.Text == "Yes").PerformClick());
            Click(Get<FlatButton>(f, "btnDelete"));
            Assert.Equal(new[] { "Beta" }, Items(f).Select(i => i.Name));
            AppData saved = Storage.Load();
            Assert.Equal(new[] { "Beta" }, saved.Providers.Select(p => p.Name));
            Assert.Equal("", saved.Active);
        }

        [Fact]
        public void ApplyWritesTheConfigOnceBacksUpAndMarksActive()
        {
            SaveProviders("dark", "", "Alpha", A, "Beta", B);
            Directory.CreateDirectory(Path.GetDirectoryName(TomlFile));
            File.WriteAllText(TomlFile, "old");
            MainForm f = Open();
            Click(Get<TCheck>(f, "chkRestart"));
            foreach (string name in new[] { "Alpha", "Beta" })
            {
                Select(f, name);
                Click(Get<FlatButton>(f, "btnApply"));
                Until(() => Status(f).StartsWith("«" + name + "»"));
            }
            Assert.Equal("«Beta»: کانفیگ با موفقیت اعمال شد.", Status(f));
            Assert.Contains("rendezvous_server = 'b.example.net:21200'", File.ReadAllText(TomlFile));
            Assert.Equal("old", File.ReadAllText(TomlFile + ".bak"));
            Assert.Equal(new[] { false, true }, Items(f).Select(i => i.IsActive));
            Assert.Equal("Beta", Storage.Load().Active);
        }

        [Fact]
        public void ChosenPathIsSavedAndFoundAtTheNextStart()
        {
            string exe = Path.Combine(AppDataDir, "rustdesk.exe");
            Directory.CreateDirectory(AppDataDir);
            File.WriteAllText(exe, "");
            MainForm f = Open();
            WhenOpen(d => !(d is MainForm), d =>
            {
                All(d).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = exe;
                All(d).OfType<Button>().First(b => b.Text == "Open").PerformClick();
            });
            Click(Get<FlatButton>(f, "btnBrowse"));
            Assert.Equal(exe, Storage.Load().ExePath);
            f.Dispose();
            Assert.Equal(exe, Get<DarkInput>(Open(), "inPath").Text);
        }

        [Fact]
        public void ThemeButtonsSwitchColoursAndSaveTheChoice()
        {
            MainForm f = Open();
            Click(Get<FlatButton>(f, "btnThemeLight"));
            Assert.False(Theme.Dark);
            Assert.Equal(Theme.Bg, f.BackColor);
            Assert.Equal("light", Storage.Load().Theme);
            Click(Get<FlatButton>(f, "btnThemeDark"));
            Assert.True(Theme.Dark);
            Assert.Equal(Theme.Bg, f.BackColor);
            Assert.Equal("dark", Storage.Load().Theme);
        }

        [Fact]
        public void AboutAndHelpShowTheirContentAndClose()
        {
            MainForm f = Open();
            WhenOpen(d => d is AboutForm, d =>
            {
                Assert.Contains(All(d).OfType<TLabel>(), l => l.Text == "نسخه 1.4.0");
                Click(All(d).OfType<FlatButton>().Single(b => b.Text == "بستن"));
            });
            Click(Get<FlatButton>(f, "btnAbout"));
            WhenOpen(d => d is HelpForm, d =>
            {
                Assert.Equal(GuideData.Sections.Length, All(d).OfType<RoundedPanel>().Count());
                Click(All(d).OfType<FlatButton>().Single(b => b.Text == "بستن"));
            });
            Click(Get<FlatButton>(f, "btnHelp"));
            Assert.Equal(new[] { f }, Application.OpenForms.Cast<Form>());
        }
    }
}
