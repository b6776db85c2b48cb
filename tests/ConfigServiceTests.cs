using System.IO;
using RDCM;
using Xunit;

namespace RDCM.Tests
{
    public class ConfigServiceTests : TestEnv
    {
        static string Decode(string input)
        {
            ServerConfig c; string err;
            return ConfigService.TryDecode(input, out c, out err) ? c.Host + "|" + c.Relay + "|" + c.Api + "|" + c.Key : err;
        }

        [Fact]
        public void TryDecodeChecksEveryFieldBeforeItIsWrittenQuoted()
        {
            Assert.Equal("h.example.net|r.example.net:1|https://a.example.net/x|K+/=_-",
                Decode(" \"" + Cfg("h.example.net", "r.example.net:1", "https:\\/\\/a.example.net\\/x", "K+/=_-") + "\"\n"));
            Assert.Equal("رشته کانفیگ خالی است.", Decode(" \"\" "));
            Assert.Equal("در رشته کانفیگ آدرس سرور پیدا نشد.", Decode(Cfg("")));
            Assert.Equal("آدرس سرور نامعتبر است.", Decode(Cfg("h.example.net' x")));
            Assert.Equal("آدرس ریلی نامعتبر است.", Decode(Cfg("h", "r r")));
            Assert.Equal("آدرس API نامعتبر است.", Decode(Cfg("h", "", "ftp://a.example.net")));
            Assert.Equal("کلید عمومی نامعتبر است.", Decode(Cfg("h", "", "", "k'")));
            Assert.Equal("رشته کانفیگ معتبر نیست.", Decode("%%%"));
        }

        [Fact]
        public void ApplyAddsTheDefaultPortAndFallsBackToTheHostForRelay()
        {
            ServerConfig c; string err;
            ConfigService.TryDecode(Cfg("[::1]"), out c, out err);
            Assert.True(ConfigService.Apply(c, Cfg("[::1]"), null, false).Success);
            ConfigService.TryDecode(Cfg("h.example.net", "", "", "K"), out c, out err);
            Assert.True(ConfigService.Apply(c, "", null, false).Success);
            Assert.Equal("rendezvous_server = 'h.example.net:21116'\r\nnat_type = 1\r\nserial = 0\r\n\r\n[options]\r\n"
                + "custom-rendezvous-server = 'h.example.net'\r\nrelay-server = 'h.example.net'\r\nkey = 'K'\r\n", File.ReadAllText(TomlFile));
            Assert.StartsWith("rendezvous_server = '[::1]'\r\n", File.ReadAllText(TomlFile + ".bak"));
        }
    }
}
