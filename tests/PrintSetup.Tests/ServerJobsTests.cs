/*
 * Runs the installer's network jobs against a local SemServer: the grey-release config with a
 * fallback, the account config, lookups by exe name, and the event payload. xUnit builds a new
 * instance per test, so the constructor rewrites records.json each time, with one record under
 * Setup.exe and one under this process's own exe name, which the SEM lookup is expected to use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using PrintSetup.Accounts;
using PrintSetup.Common;
using PrintSetup.Help;
using PrintSetup.Until;
using Xunit;

namespace PrintSetup.Tests
{
    /// <summary>
    /// The installer's network jobs, through the stand-in server of stubs/SemServer.
    /// </summary>
    public class ServerJobsTests : IClassFixture<SemServerFixture>
    {
        private readonly SemServerFixture server;
        private readonly string exeName = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);

        public ServerJobsTests(SemServerFixture server)
        {
            this.server = server;
            server.WriteData("records.json", @"{
                ""Setup.exe"": { ""downloadUrl"": ""BASE/web/package/Setup.exe"" },
                """ + exeName + @""": { ""sem"": { ""groupid"": ""g1"", ""planid"": ""p1"", ""yclid"": ""y1"" } } }");
        }

        private static void WaitFor(Func<bool> done)
        {
            // Polls every 100 ms for about 10 seconds at most, then asserts once more, so a
            // success that arrives late still passes.
            for (int i = 0; i < 100 && !done(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(done());
        }

        private JObject LastEvent()
        {
            return JObject.Parse(File.ReadLines(server.Server.EventsPath).Last());
        }

        [Fact]
        public void GreyReleaseConfigIsDownloadedThenReadFromTheSavedFiles()
        {
            SemServerFixture.CleanFolder(SetupInfo.Current.Role_OutermostFolder);
            // Weights of 0 and 1 force rule b, whose b-host points at the server's cdn path, so
            // every pass should end with b's URL and version.
            server.WriteData("config/gray.json", @"{ ""config"": { ""isOpen"": ""1"",
                ""ab_config"": [ { ""a"": ""0"" }, { ""b"": ""1"" } ],
                ""version"": { ""a"": ""1.0.1"", ""a-name"": ""Setup-a.exe"", ""b"": ""1.0.2"", ""b-name"": ""Setup-b.exe"", ""b-host"": ""BASE/cdn/"" } } }");
            // The second URL targets a closed loopback port, so its pass can succeed only from the
            // files saved by the first pass.
            string[] urls = { server.BaseUrl + "config/gray.json", "http://127.0.0.1:1/config/gray.json" };

            // 下载中途断开：残缺的文件不能留作本地缓存
            var drop = new TcpListener(IPAddress.Loopback, 0);
            drop.Start();
            // Accepts one connection, reads the request, then sends a 200 header that promises
            // 1000 bytes followed by only a fragment of JSON, and closes.
            var dropping = new Thread(() =>
            {
                using (TcpClient client = drop.AcceptTcpClient())
                {
                    client.GetStream().Read(new byte[4096], 0, 4096);
                    byte[] part = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 1000\r\n\r\n{ \"config\": {");
                    client.GetStream().Write(part, 0, part.Length);
                }
            });
            dropping.Start();
            SetupInfo.Current.Init(info => info.GrayUrl = "http://127.0.0.1:" + ((IPEndPoint)drop.LocalEndpoint).Port + "/config/gray.json");
            // DownLoadAppConfig must return without throwing on the cut-off body, or the test
            // stops here.
            AccountConfig.DownLoadAppConfig();
            dropping.Join();
            drop.Stop();

            foreach (string url in urls)
            {
                // Each pass resets the outputs and sets role a, so the asserts below hold only if
                // this pass picked b and filled those fields itself.
                SetupInfo.Current.Init(info => { info.GrayUrl = url; info.DownLoadURL = null; info.ConfigRole = "a"; info.ConfigCurrentVersion = null; });
                AccountConfig.DownLoadAppConfig();

                Assert.Equal(server.BaseUrl + "cdn/web/package/Setup-b.exe", SetupInfo.Current.DownLoadURL);
                Assert.Equal(SetupInfo.AliyunPackageHost + "/web/package/Setup-b.exe", SetupInfo.Current.DownLoadFallbackURL);
                Assert.Equal(server.BaseUrl + "cdn", SetupInfo.Current.DownloadCdnHost);
                Assert.Equal("1.0.2", SetupInfo.Current.ConfigCurrentVersion);
                Assert.Equal("b", SetupInfo.Current.ConfigRole);
                Assert.Equal("b", File.ReadAllText(AccountConfig.locationRolePath));
            }
        }

        [Fact]
        public void AccountConfigIsSavedAndItsKeysCopied()
        {
            // Empties the account folder, so the saved account file has to come from this
            // download.
            SemServerFixture.CleanFolder(SetupInfo.Current.AccountFolder);
            server.WriteData("account.json", @"{ ""token"": ""t1"", ""sign"": ""s1"", ""secret"": ""k1"", ""domain"": ""d1"" }");
            SetupInfo.Current.Init(info =>
            {
                info.url = server.BaseUrl + "account.json";
                info.AccountLocationPath = Utils.CreatUserRoleFilePath("account.json", info.AccountFolder);
                // The four key fields start empty, so the asserts below show that the values were
                // copied from the downloaded file.
                info.config_token = info.config_sign = info.config_secret = info.config_domain = "";
            });
            bool called = false;

            new AccountConfig { SureDelegate = () => called = true }.DownLoadAccountConfig();

            Assert.True(called);
            Assert.Equal("t1", SetupInfo.Current.config_dic["token"]);
            Assert.Equal(new[] { "t1", "s1", "k1", "d1" }, new[] { SetupInfo.Current.config_token, SetupInfo.Current.config_sign, SetupInfo.Current.config_secret, SetupInfo.Current.config_domain });
            // CompletDownConfigFile is expected to be true while url serves account.json, and
            // false once url points at a file the server answers with 404.
            Assert.True(AccountConfig.CompletDownConfigFile());
            SetupInfo.Current.url = server.BaseUrl + "missing.json";
            Assert.False(AccountConfig.CompletDownConfigFile());
        }

        [Fact]
        public void DownloadUrlIsLookedUpByExeName()
        {
            // Setup.exe's record holds BASE/web/package/Setup.exe, which WriteData rewrote to the
            // live base URL; an unknown name gets Succ false.
            DownloaDataModel data = DowloadHelp.GetDowloadData("Setup.exe");
            Assert.True(data.Succ);
            Assert.Equal(server.BaseUrl + "web/package/Setup.exe", data.Data);
            Assert.False(DowloadHelp.GetDowloadData("Unknown.exe").Succ);
        }

        [Fact]
        public void SemDataIsFetchedCachedAndTracked()
        {
            // Emptying the account folder and clearing SemDic force the first call to fetch from
            // the server.
            SemServerFixture.CleanFolder(SetupInfo.Current.AccountFolder);
            SendNetPowerTools.SemDic = null;

            // The fetch can finish after the call returns, so the test waits for the
            // AdvertisementSaveSucess event before reading SemDic.
            AdsHelper.GetAdvertisementByFileNameAsync();
            WaitFor(() => File.Exists(server.Server.EventsPath) && File.ReadAllText(server.Server.EventsPath).Contains("AdvertisementSaveSucess"));
            Assert.Equal("g1", SendNetPowerTools.SemDic["groupid"]);
            Assert.Equal(exeName, SendNetPowerTools.SemDic["fName"]);

            // 第二次读取本地缓存，不经过网络
            SendNetPowerTools.SemDic = null;
            AdsHelper.GetAdvertisementByFileNameAsync();
            Assert.Equal("p1", SendNetPowerTools.SemDic["planid"]);
        }

        [Fact]
        public void EventCarriesItsValueSessionChannelSemKeysAndDevice()
        {
            // Presets SemDic and the CDN role, so the event's u section can be checked against
            // known values.
            SendNetPowerTools.SemDic = new Dictionary<string, object> { { "groupid", "g9" }, { "fName", "Setup.exe" } };
            SetupInfo.Current.Init(info => { info.DownloadCdnRole = "b"; info.DownLoadURL = server.BaseUrl + "cdn/web/package/Setup-b.exe"; });

            // The event is sent synchronously and the server appends it before answering, so it is
            // already in events.log when LastEvent reads it.
            SendNetPowerTools.TrackInstallerCheck("InstallClick", "ok");

            JObject sent = LastEvent();
            Assert.Equal("InstallClick", (string)sent["en"]);
            Assert.Equal("ok", (string)sent["ep"]["value"]);
            // The s field only has to be non-empty. The c field holds the platform name, u the SEM
            // keys plus host_ab and ip, and d the device facts from LocalInfoReader.
            Assert.False(string.IsNullOrEmpty((string)sent["s"]));
            Assert.Equal("Official", (string)sent["c"]);
            Assert.Equal("g9", (string)sent["u"]["groupid"]);
            Assert.Equal("Setup.exe", (string)sent["u"]["fName"]);
            Assert.Equal("b", (string)sent["u"]["host_ab"]);
            Assert.Equal(LocalInfoReader.Instance.MACAddress, (string)sent["d"]["d"]);
            Assert.Equal(LocalInfoReader.Instance.PhysicalMemory, (string)sent["d"]["pm"]);
            Assert.Equal(LocalInfoReader.Instance.OSVersion, (string)sent["d"]["ov"]);
            Assert.Equal(LocalInfoReader.Instance.IPAddress, (string)sent["u"]["ip"]);
        }
    }
}
