/*
 * Keeps the interface language choice in one lazily created instance. LangCode is a plain
 * property, but every assignment to Language also persists the value at once.
 */
using PrintSetup.Common;
using System;

namespace PrintSetup.Help
{
    public class SettingService
    {
        public const string LanguageFileName = "language.txt"; // 已选语言 本地存储名字

        /// <summary>
        /// Lazy&lt;T&gt; creates its value thread-safely by default, so concurrent first reads of
        /// Instance share one object.
        /// </summary>
        private static readonly Lazy<SettingService> _instance = new Lazy<SettingService>(() => new SettingService());

        public static SettingService Instance
        {
            get
            {
                return _instance.Value;
            }
        }

        private string language;

        public string LangCode { get; set; } // 当前语言 国家地区码

        public string Language
        {
            get { return language; }
            set
            {
                language = value;
                SetupInfo.Current.SaveHostExperimentValue(LanguageFileName, value); // 保存到 language.txt，下次启动由 SetupInfo.LoadChangeLanguage 读取
            }
        }
    }
}
