using System.Collections.Generic;
using System.Windows.Forms;
using RDCM;
using Xunit;

namespace RDCM.Tests
{
    public class AddProviderFormTests : TestEnv
    {
        [Fact]
        public void RefusesEmptyTakenAndUndecodableThenKeepsCleanedValues()
        {
            var f = new AddProviderForm("", "", false, new HashSet<string> { "Alpha" });
            var name = Get<DarkInput>(f, "inName");
            var config = Get<DarkInput>(f, "inConfig");
            var message = Get<TLabel>(f, "lblPreview");
            var ok = Get<FlatButton>(f, "btnOk");

            name.Text = " \t ";
            config.Text = Cfg("a.example.net");
            Click(ok);
            Assert.Equal("نام ارائه‌دهنده را وارد کنید.", message.Text);

            name.Text = "Alpha";
            Click(ok);
            Assert.Equal("این نام قبلاً در لیست وجود دارد.", message.Text);

            name.Text = " Al\tpha2 ";
            config.Text = "%%%";
            Click(ok);
            Assert.Equal("رشته کانفیگ معتبر نیست.", message.Text);
            Assert.NotEqual(DialogResult.OK, f.DialogResult);

            string cfg = Cfg("a.example.net");
            config.Text = cfg.Substring(0, 9) + "\r\n " + cfg.Substring(9);
            Click(ok);
            Assert.Equal(DialogResult.OK, f.DialogResult);
            Assert.Equal("Alpha2", f.ProviderName);
            Assert.Equal(cfg, f.ConfigString);
        }
    }
}
