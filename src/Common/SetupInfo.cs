/*
 * Holds installer-wide settings and runtime state in one lazily created instance reached through
 * Current. The private constructor fills in defaults and derives the gray-release file name and
 * path from Role_InnerFileName and Role_OutermostFolder; Init then lets startup code override
 * properties. Download code writes its rule, host and URL results here, and two of those setters
 * also persist their values to small text files under Role_OutermostFolder. A few properties raise
 * PropertyChanged so that bound UI text, such as the version label, refreshes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text;
using System.Management;
using PrintSetup.Models;
using PrintSetup.Until;

namespace PrintSetup.Common
{
    public class SetupInfo : INotifyPropertyChanged
    {
        private string _appName;
        private string appIconPath;  // 设置时我需要。
        private string accountFileName;
        private string accountFolder;
        private string installerDir; // 设置时我需要
        private string grayUrl; // 灰度测试时需要  路径 
        private string configCurrentVersion; // 配置文件当前版本

        /// <summary>
        /// Default package host: it is used when a rule names no host, as the base of every
        /// fallback URL, and as the reference host in IsAliyunHost.
        /// </summary>
        public const string AliyunPackageHost = "https://downloads.example"; // Origin 安装包域名


        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this without
        /// an argument.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // 私有静态实例变量
        private static readonly Lazy<SetupInfo> _instance = new Lazy<SetupInfo>(() => new SetupInfo());

        // 公开的静态实例
        public static SetupInfo Current
        {
            get
            {
                // Lazy<T> builds the instance on first access and, in its default mode, only once
                // even when threads race, so the constructor and SetData run a single time.
                return _instance.Value;
            }
        }

        /// <summary>
        /// Runs the caller's setup against this instance and reports whether it finished. If the
        /// action throws, changes made before the throw remain and false is returned; a null action
        /// counts as success. The gray file name and path were derived in the constructor, so
        /// changing Role_InnerFileName or Role_OutermostFolder here doesn't update them.
        /// </summary>
        public bool Init(Action<SetupInfo> initAction)
        {
            try
            {
                initAction?.Invoke(this);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public string PackageName { get; set; } = "win.wonderful.printer";

        public string SetupIdentity { get; set; } = "Hai"; // 打包前缀

        public string MainProjectName { get; set; } = "TorlaVex.PrinterDriver.exe"; // 需要占用的 运行中的应用名字

        public string AppRegPath { get; set; } = "HKEY_CURRENT_USER\\Software\\Wonderful\\WonderfulPrintDriver";

        /// <summary>
        /// Both language values are captured when the instance is created; LoadChangeLanguage may
        /// replace them with a saved choice.
        /// </summary>
        private  string culture_Name = CultureInfo.CurrentUICulture.Name; // 当前语言
        private string langCode = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName; // 当前语言 国家地区码

        public string DownloadCdnHost { get; set; } = AliyunPackageHost;// 安装包下载 Origin 域名

        /// <summary>
        /// Holds the rule chosen by the gray-release logic; it stays "a" until SaveConfigFile or
        /// DownLoadAppConfig sets it.
        /// </summary>
        public string ConfigRole = "a"; //  灰度 服务配置  默认a

        /// <summary>
        /// Used when no host is chosen: a file name is appended directly, so the value must end
        /// with a slash.
        /// </summary>
        public string Package_Start_Link = "https://downloads.example/web/package/"; // 安装包 地址拼接

        public string config_sign =""; // 配置文件的  签名
        public string config_secret = ""; // 配置文件的  密匙
        public string config_token =""; // 配置文件的  token
        public string config_domain ="";// 配置文件的  domain

        private string downloadCdnRole = ""; // Bunny/Aliyun 灰度命中结果；为空时不代表已下载
        private string bunnyHostResult = ""; // Bunny 下载失败原因；保留当前产品已使用的实验结果文件名
        private string osVersion = ""; // 系统版本
        

        public string BD_Url = ""; //  百度 url 
        /// <summary>
        /// Stays null until the account config has been downloaded and parsed.
        /// </summary>
        public Dictionary<string, object> config_dic; // 配置信息集合

        public Dictionary<string, object> SemDic = new Dictionary<string, object>(); //锁屏推送
        public string DownExeName = ""; // 需要下载应用程序 名字
        public string AssociRule = ""; //关联规则
        public string IsDistributeSuc = "";
        public bool IsSend = false;

        /// <summary>
        /// The assignments from Platform through AccountFolder must come before SetData, which
        /// reads AppName, Role_InnerFileName and Role_OutermostFolder.
        /// </summary>
        private SetupInfo() {
            Platform = PublishPlatform.Official;
            InstallerDir = "HaiPrintDriver";
            AppName = "Calrefen Printer Driver";
            PackageName = "win.wonderful.printer";
            AppIconPath = "/PrintSetup;component/Images/logo.png";
            GrayUrl = "https://downloads.example/web/SemConfig/PrinterDriver/PrinterDriver-new-Official.json";
            Role_OutermostFolder = "WonderfulPrintDriverConfig";   // 外层文件名字
            Role_InnerFileName = "PrintDriver-Official";// 内层文件名字 

            MainProjectName = "TorlaVex.PrinterDriver.exe"; // 需要占用的 运行中的应用名字

            AccountFolder = "WonderfulPrintDriverInstaller";
            // 设置的一些默认数据
            SetData();
        }

        private void SetData() {
            // 设置静态字段 
            StaticAppName = AppName;
            // Example: Role_InnerFileName "PrintDriver-Official" gives "PrintDriver-Official.txt"
            // here, and a ".json" file with the same base name under Role_OutermostFolder on the
            // next line.
            GrayRoleFileName =  Role_InnerFileName + ".txt"; // 配置文件的名字 + 类型 

            GrayRoleLocationPath = Utils.CreatUserRoleFilePath(Role_InnerFileName + ".json", Role_OutermostFolder); // 文件夹下面的位置

        }

        public string AppName
        {
            get { return _appName; }
            // Raises PropertyChanged on every assignment, even when the value is unchanged.
            set
            {
                _appName = value;
                OnPropertyChanged();
            }
        }
        public PublishPlatform Platform { get; set; } // 平台

        public string AppIconPath
        {
            get { return appIconPath; }
            set
            {
                appIconPath = value;
                OnPropertyChanged();
            }
        }

        public static string StaticAppName { get; set; }
        public string AccountFileName
        {
            get => accountFileName;
            set
            {
                accountFileName = value;
            }
        }
        public string AccountFolder
        {
            get => accountFolder;
            set
            {
                accountFolder = value;
            }
        }

        public string AccountLocationPath { get; set; } // 配置文件请求30版本下载时 保存的地址

        public string InstallerDir
        {
            get { return installerDir; }
            set
            {
                installerDir = value;
                OnPropertyChanged();
            }
        }

        public string GrayUrl { get; set; }  // 灰度发布 URL

        public string Role_OutermostFolder { get; set; } // 灰度本地存储 外层文件名字
        public string Role_InnerFileName { get; set; } // 灰度本地存储 内层文件名字
        public string GrayRoleFileName { get; set; } // 灰度本地存储  存储名字
        public string GrayRoleLocationPath { get; set; } // 灰度本地存储  存储路径




        public string UICulture_Name
        {
            get { return culture_Name; }
            set
            {
                culture_Name = value;
            }
        }// 当前语言
        public string LangCode
        {
            get { return langCode; }
            set
            {
                langCode = value;
            }
        }// 当前语言

        public string ConfigCurrentVersion
        {
            get { return configCurrentVersion; }
            set
            {
                configCurrentVersion = value;
                
                // DisplayVersionText has no setter of its own, so this setter also announces it by
                // name to refresh its bindings.
                OnPropertyChanged();
                OnPropertyChanged("DisplayVersionText");
            }
        }

        /// <summary>
        /// Example: "2.1" shows as "V2.1"; null, empty or whitespace shows nothing.
        /// </summary>
        public string DisplayVersionText =>
            string.IsNullOrWhiteSpace(configCurrentVersion) ? string.Empty : "V" + configCurrentVersion;
        public string DownLoadURL { get; set; }  // 下载安装包的地址 
        public string DownLoadFallbackURL { get; set; } // 下载链路 A 的 Origin 回退地址

        public string DownloadCdnRole
        {
            get { return downloadCdnRole; }
            set
            {
                // Null becomes empty, and every assignment, even of the same value, overwrites
                // host_ab.txt.
                downloadCdnRole = value ?? "";
                SaveHostExperimentValue("host_ab.txt", downloadCdnRole); // 保存到 host_ab.txt
            }
        }
        public bool IsBunnyDownloadRole { get; set; } // 命中 Bunny 下载域名时才统计 BD_DownLoad_Start
        public bool HasFallbackToAliyun { get; set; } // 命中 Bunny 后失败回退到 Origin
        public bool BunnyFirstDownloadReported { get; set; } // Bunny 首发请求统计标记
        public string BunnyHostResult
        {
            get { return bunnyHostResult; }
            set
            {
                // Null becomes empty, and every assignment overwrites host_fail.txt;
                // GetDownLoadURL clears it by assigning "".
                bunnyHostResult = value ?? "";
                SaveHostExperimentValue("host_fail.txt", bunnyHostResult); // 保存到 host_fail.txt
            }
        }

        public string url { get; set; } // 账户 或 Config  的下载地址

        public string SemHost { get; set; } = "https://sem.camoryapps.com/"; // SEM 服务地址

        /// <summary>
        /// Writes the value as a text file under Role_OutermostFolder; any error is swallowed, so a
        /// failed write never breaks the property setter that called it.
        /// </summary>
        internal void SaveHostExperimentValue(string fileName, string value) {
            try {
                string path = Utils.CreatUserRoleFilePath(fileName, Role_OutermostFolder);
                Utils.TxtFileOverwrite(path, value ?? "");
            } catch {
            }
        }

        /// <summary>
        /// Matches the trimmed saved text against the Language column exactly and case-sensitively;
        /// for example, "de-DE" sets LangCode "de" and UICulture_Name "de-DE". A missing file,
        /// unknown text or read error keeps the values captured at startup.
        /// </summary>
        public void LoadChangeLanguage() {
            // 读取已保存的语言选择，不在列表中时保持当前语言
            try {
                string path = Utils.CreatUserRoleFilePath(Help.SettingService.LanguageFileName, Role_OutermostFolder);
                if (!File.Exists(path)) {
                    return;
                }
                string saved = File.ReadAllText(path, Encoding.UTF8).Trim();
                var language = GetLanguageChangeLocationData().FirstOrDefault(item => item.Language == saved);
                if (language != null) {
                    LangCode = language.Code;
                    UICulture_Name = language.Language;
                }
            } catch {
            }
        }

        /// <summary>
        /// Returns a new list on each call. Code is the two-letter code, and Language is the
        /// culture name that LoadChangeLanguage matches. Both Chinese entries share Code "zh", so
        /// Code alone can't tell them apart.
        /// </summary>
        public List<PrintSetup.ViewModel.ArchiveLanguage> GetLanguageChangeLocationData() {
            var languages = new List<PrintSetup.ViewModel.ArchiveLanguage>();

            // 添加所有支持的语言
            languages.Add(new PrintSetup.ViewModel.ArchiveLanguage() { Code = "ar", Language = "ar-SA" });  // 阿拉伯语
            languages.Add(new PrintSetup.ViewModel.ArchiveLanguage() { Code = "bn", Language = "bn-BD" });  // 孟加拉语
            languages.Add(new PrintSetup.ViewModel.ArchiveLanguage() { Code = "de", Language = "de-DE" });  // 德语
            languages.Add(new PrintSetup.ViewModel.ArchiveLanguage() { Code = "en", Language = "en-US" });  // 英语
            languages.Add(new PrintSetup.ViewModel.ArchiveLanguage() { Code = "es", Language = "es-ES" });  // 西班牙语
            languages.Add(new PrintSetup.ViewModel.ArchiveLanguage() { Code = "fr", Language = "fr-FR" });  // 法语
            languages.Add(new PrintSetup.ViewModel.ArchiveLanguage() { Code = "hi", Language = "hi-IN" });  // 印地语
            languages.Add(new PrintSetup.ViewModel.ArchiveLanguage() { Code = "id", Language = "id-ID" });  // 印尼语
            languages.Add(new PrintSetup.ViewModel.ArchiveLanguage() { Code = "it", Language = "it-IT" });  // 意大利语
            languages.Add(new PrintSetup.ViewModel.ArchiveLanguage() { Code = "ja", Language = "ja-JP" });  // 日语
            languages.Add(new PrintSetup.ViewModel.ArchiveLanguage() { Code = "ko", Language = "ko-KR" });  // 韩语
            languages.Add(new PrintSetup.ViewModel.ArchiveLanguage() { Code = "pt", Language = "pt-PT" });  // 葡萄牙语
            languages.Add(new PrintSetup.ViewModel.ArchiveLanguage() { Code = "ru", Language = "ru-RU" });  // 俄语
            languages.Add(new PrintSetup.ViewModel.ArchiveLanguage() { Code = "th", Language = "th-TH" });  // 泰语
            languages.Add(new PrintSetup.ViewModel.ArchiveLanguage() { Code = "tr", Language = "tr-TR" });  // 土耳其语
            languages.Add(new PrintSetup.ViewModel.ArchiveLanguage() { Code = "vi", Language = "vi-VN" });  // 越南语
            languages.Add(new PrintSetup.ViewModel.ArchiveLanguage() { Code = "zh", Language = "zh-CN" });  // 中文简体
            languages.Add(new PrintSetup.ViewModel.ArchiveLanguage() { Code = "zh", Language = "zh-Hant" }); // 中文繁体

            return languages;
        }
    }


}
