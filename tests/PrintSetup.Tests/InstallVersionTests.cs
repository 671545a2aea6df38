/*
 * Checks InstallVersion's weighted A/B pick, and how a picked rule sets the download fields of
 * SetupInfo.Current and the saved host_ab.txt role file.
 */
using System.Collections.Generic;
using System.IO;
using PrintSetup.Accounts;
using PrintSetup.Common;
using PrintSetup.Until;
using Xunit;

namespace PrintSetup.Tests
{
    public class InstallVersionTests
    {
        [Fact]
        public void WeightsMakeThePickCertain()
        {
            // Weights of 0 and 1 leave b as the only possible pick, so the weighted choice is
            // tested without randomness.
            var abConfig = new List<Dictionary<string, string>>
            {
                new Dictionary<string, string> { { "a", "0" } },
                new Dictionary<string, string> { { "b", "1" } },
            };
            Assert.Equal("b", InstallVersion.configRuleTraffic(abConfig, true));
        }

        [Fact]
        public void DownloadUrlFollowsTheRuleHost()
        {
            var version = new Dictionary<string, string>
            {
                { "a", "1.0.1" }, { "a-name", "Setup-a.exe" },
                { "b", "1.0.2" }, { "b-name", "/Setup-b.exe" }, { "b-host", "https://cdn.test/" },
            };

            // Rule b has its own host. Its trailing slash is expected to be trimmed, the leading
            // slash of its name not doubled, the fallback built on the Aliyun host, and the Bunny
            // flag set.
            InstallVersion.GetDownLoadURL(version, "b", false);
            Assert.Equal("1.0.2", SetupInfo.Current.ConfigCurrentVersion);
            Assert.Equal("https://cdn.test", SetupInfo.Current.DownloadCdnHost);
            Assert.Equal("https://cdn.test/web/package/Setup-b.exe", SetupInfo.Current.DownLoadURL);
            Assert.Equal(SetupInfo.AliyunPackageHost + "/web/package/Setup-b.exe", SetupInfo.Current.DownLoadFallbackURL);
            Assert.True(SetupInfo.Current.IsBunnyDownloadRole);
            Assert.Equal("b", File.ReadAllText(Utils.CreatUserRoleFilePath("host_ab.txt", SetupInfo.Current.Role_OutermostFolder)));

            // Rule a has no a-host entry, so the Aliyun host and the Package_Start_Link prefix are
            // expected, and the Bunny flag clears.
            InstallVersion.GetDownLoadURL(version, "a", false);
            Assert.Equal(SetupInfo.AliyunPackageHost, SetupInfo.Current.DownloadCdnHost);
            Assert.Equal(SetupInfo.Current.Package_Start_Link + "Setup-a.exe", SetupInfo.Current.DownLoadURL);
            Assert.False(SetupInfo.Current.IsBunnyDownloadRole);
            Assert.Equal("a", File.ReadAllText(Utils.CreatUserRoleFilePath("host_ab.txt", SetupInfo.Current.Role_OutermostFolder)));
        }
    }
}
