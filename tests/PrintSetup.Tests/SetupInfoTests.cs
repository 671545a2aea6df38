/*
 * Checks that a saved language choice is read back by LoadChangeLanguage and mapped by
 * LanguageHelper, and that an unknown choice keeps the previous culture. The assembly attribute
 * turns off parallel runs for all test classes, which share SetupInfo.Current.
 */
using System.IO;
using PrintSetup.Common;
using PrintSetup.Help;
using PrintSetup.Until;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrintSetup.Tests
{
    public class SetupInfoTests
    {
        [Fact]
        public void SavedLanguageChoiceIsLoadedAndMappedToItsFile()
        {
            SettingService.Instance.Language = "zh-Hant";
            SetupInfo.Current.LoadChangeLanguage();
            Assert.Equal("zh", SetupInfo.Current.LangCode);
            Assert.Equal("zh-Hant", SetupInfo.Current.UICulture_Name);
            Assert.Equal("zh-Hant", LanguageHelper.LangRdTrans(SetupInfo.Current.LangCode, SetupInfo.Current.UICulture_Name));

            SettingService.Instance.Language = "xx-YY";
            SetupInfo.Current.LoadChangeLanguage();
            Assert.Equal("zh-Hant", SetupInfo.Current.UICulture_Name);
            // Deletes language.txt, so later runs start with no saved choice.
            File.Delete(Utils.CreatUserRoleFilePath(SettingService.LanguageFileName, SetupInfo.Current.Role_OutermostFolder));
        }
    }
}
