/*
 * Starts the WPF application and, in the constructor, loads the saved language choice and copies
 * its code and culture name into the help settings.
 */
using System.Windows;

namespace PrintSetup
{
    /// <summary>
    /// App.xaml 的互動邏輯
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();

            // Must run before the two assignments below so they copy the loaded values.
            Common.SetupInfo.Current.LoadChangeLanguage();
            Help.SettingService.Instance.LangCode = Common.SetupInfo.Current.LangCode;
            Help.SettingService.Instance.Language = Common.SetupInfo.Current.UICulture_Name;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
        }
    }
}
