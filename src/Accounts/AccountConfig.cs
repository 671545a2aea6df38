/*
 * Downloads two JSON configuration files over HTTP and turns them into install decisions. The
 * account file is fetched to AccountLocationPath, parsed into SetupInfo.Current.config_dic and
 * followed by PostClient.SetTokenOrSign, reported either through the SureDelegate callback or by
 * the bool of CompletDownConfigFile. The gray-release file is fetched to GrayRoleLocationPath once
 * and read from disk on later calls. InstallVersion draws a weighted rule for this machine and
 * saves it to locationRolePath so later runs keep it. It then derives the version, the download
 * host and the primary and fallback package URLs, which are all written to SetupInfo.Current.
 */
using Microsoft.VisualBasic.Logging;
using PrintSetup.Common;
using PrintSetup.Models;
using PrintSetup.Until;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using static System.Net.Mime.MediaTypeNames;
using static System.Runtime.CompilerServices.RuntimeHelpers;

namespace PrintSetup.Accounts
{
    public class AccountConfig
    {
        /// <summary>
        /// Invoked by downLoadOver only after the account file was read, parsed and stored; it is
        /// not raised when the file is missing or any step throws, so a caller waiting on it gets
        /// no signal in those cases.
        /// </summary>
        public AccountConfigDelegate SureDelegate { get; set; }
        public delegate void AccountConfigDelegate();

        /// <summary>
        /// Uses SetupInfo.Current.url as the source and AccountLocationPath as the target; both
        /// must be set before calling, since nothing here checks them.
        /// </summary>
        public void DownLoadAccountConfig()
        {
            // 账户信息的保存地址

            DownloadFile(SetupInfo.Current.url, SetupInfo.Current.AccountLocationPath);
        }
        /// <summary>
        /// Streams the response into locationPath in 2048-byte chunks; FileMode.Create truncates an
        /// existing file, so an interrupted transfer leaves a partial file. Any exception from the
        /// request, the write or downLoadOver is swallowed and the caller sees no result.
        /// </summary>
        public void DownloadFile(string url, string locationPath)
        {
            try
            {
                // 创建HTTP请求
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                // 获取响应流
                using (Stream responseStream = response.GetResponseStream())
                // 创建本地文件流
                using (Stream fileStream = new FileStream(locationPath, FileMode.Create))
                {
                    // 读取并写入文件
                    byte[] buffer = new byte[2048];
                    // Read returns 0 only at end of stream, so the loop copies until the body is
                    // exhausted; each write uses bytesRead rather than the buffer length because
                    // the last chunk is usually shorter.
                    int bytesRead = responseStream.Read(buffer, 0, buffer.Length);
                    while (bytesRead > 0)
                    {
                        fileStream.Write(buffer, 0, bytesRead);

                        bytesRead = responseStream.Read(buffer, 0, buffer.Length);
                    }
                }

                // Runs after the using blocks have disposed the file stream, so the data is
                // flushed before it is read back; downLoadOver reads
                // SetupInfo.Current.AccountLocationPath, not the locationPath argument.
                downLoadOver();
            }
            catch (Exception ex)
            {

            }
        }

        public void downLoadOver()
        {
            try
            {
                if (File.Exists(SetupInfo.Current.AccountLocationPath))
                {
                    // 账户信息保存成功
                    string jsonData = File.ReadAllText(SetupInfo.Current.AccountLocationPath, Encoding.UTF8);

                    // config_dic is assigned before PostClient.SetTokenOrSign and before the
                    // callback, so anything they read from SetupInfo.Current finds the new
                    // dictionary.
                    Dictionary<string, object> dic = JsonToDictionary(jsonData);
                    SetupInfo.Current.config_dic = dic;
                    PostClient.SetTokenOrSign(); 

                    // 回调
                    SureDelegate?.Invoke();
                }
                else
                {
                    // 保存失败 

                }
            }
            catch (Exception ex)
            {

            }
        }


        /// <summary>
        /// JavaScriptSerializer maps JSON objects to nested Dictionary&lt;string, object&gt; and
        /// arrays to ArrayList, which is why callers cast config values to those types. A parse
        /// error is rethrown as a plain Exception carrying the original message; in downLoadOver it
        /// ends in the empty catch.
        /// </summary>
        public Dictionary<string, object> JsonToDictionary(string jsonData)
        {
            // 创建一个JavaScript序列化器
            JavaScriptSerializer serializer = new JavaScriptSerializer();

            try
            {
                // 将JSON数据转换为Dictionary<string, object>
                Dictionary<string, object> dic = serializer.Deserialize<Dictionary<string, object>>(jsonData);

                return dic;
            }
            catch (Exception ex)
            {
                // 处理可能的异常
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Both static fields are computed once, when AccountConfig's statics are first touched,
        /// from SetupInfo.Current. Their textual order matters because SaveRoleFileName must exist
        /// before locationRolePath uses it, and later changes to GrayRoleFileName or
        /// Role_OutermostFolder don't move the path.
        /// </summary>
        public static string SaveRoleFileName = SetupInfo.Current.GrayRoleFileName ?? "";

        // 本地配置保存的 最终路径
        public  static string locationRolePath = Utils.CreatUserRoleFilePath(SaveRoleFileName, SetupInfo.Current.Role_OutermostFolder);
        // 下载 灰度配置文件 然后 保存
        public static void DownLoadAppConfig(bool isGetDownLoad = false)
        {
            // The network is used only while GrayRoleLocationPath is absent; once the gray file
            // exists, every later call works from it. isGetDownLoad is passed through unchanged to
            // InstallVersion.
            try {
                // 先判断 本地是否存在 如果在就直接用 本地的 灰度 不需要网络
                if (File.Exists(SetupInfo.Current.GrayRoleLocationPath)) // 本地存储了
                {
                    // 读取文件  及 使用
                    string jsonData = File.ReadAllText(SetupInfo.Current.GrayRoleLocationPath, Encoding.UTF8);

                    // 创建一个JavaScript序列化器
                    JavaScriptSerializer serializer = new JavaScriptSerializer();

                    // 将JSON数据转换为Dictionary<string, object>
                    Dictionary<string, object> dic = serializer.Deserialize<Dictionary<string, object>>(jsonData);

                    // No saved rule yet: SaveConfigFile draws one, writes it and derives the URLs.
                    if (!File.Exists(locationRolePath))
                    {
                        InstallVersion.SaveConfigFile(dic, isGetDownLoad);
                    }
                    else
                    {
                        // A saved rule is reused as is, so the machine keeps the same gray group
                        // across runs and only the version and URLs are recomputed from the
                        // current table. A missing config or version key throws here and lands in
                        // the catch, which deletes the gray file.
                        string configStr = File.ReadAllText(locationRolePath, Encoding.UTF8);

                        // 按本地已保存的规则 重新计算下载地址
                        Dictionary<string, object> config = dic["config"] as Dictionary<string, object>;
                        Dictionary<string, object> versionDic = config["version"] as Dictionary<string, object>;
                        Dictionary<string, string> versionStringDic = versionDic.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToString());
                        InstallVersion.GetDownLoadURL(versionStringDic, configStr, isGetDownLoad);
                        SetupInfo.Current.ConfigRole = configStr;
                    }

                }
                else // 需要下载与保存
                {
                    // 创建HTTP请求
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(SetupInfo.Current.GrayUrl);
                    // Same chunked copy as DownloadFile, into GrayRoleLocationPath; the file is
                    // parsed only after the streams are disposed.
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    // 获取响应流
                    using (Stream responseStream = response.GetResponseStream())
                    // 创建本地文件流
                    using (Stream fileStream = new FileStream(SetupInfo.Current.GrayRoleLocationPath, FileMode.Create))
                    {
                        // 读取并写入文件
                        byte[] buffer = new byte[2048];
                        int bytesRead = responseStream.Read(buffer, 0, buffer.Length);
                        while (bytesRead > 0)
                        {
                            fileStream.Write(buffer, 0, bytesRead);

                            bytesRead = responseStream.Read(buffer, 0, buffer.Length);
                        }
                    }

                    // 下载完成 进行 灰度 匹配
                    if (File.Exists(SetupInfo.Current.GrayRoleLocationPath))
                    {
                        string jsonData = File.ReadAllText(SetupInfo.Current.GrayRoleLocationPath, Encoding.UTF8);

                        // 创建一个JavaScript序列化器
                        JavaScriptSerializer serializer = new JavaScriptSerializer();

                        // 将JSON数据转换为Dictionary<string, object>
                        Dictionary<string, object> dic = serializer.Deserialize<Dictionary<string, object>>(jsonData);

                        // Errors inside SaveConfigFile are caught there, so only request, write,
                        // read or parse failures reach the outer catch below.
                        InstallVersion.SaveConfigFile(dic, isGetDownLoad);
                    }
                }
            }
            catch (Exception ex)
            {
                // 下载中断或文件残缺：删除本地灰度文件，下次重新下载
                try
                {
                    // Removing the cached file makes the next call take the download branch again
                    // instead of rereading a truncated or invalid file.
                    File.Delete(SetupInfo.Current.GrayRoleLocationPath);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Synchronous counterpart of DownLoadAccountConfig plus downLoadOver: the same download,
        /// parse and SetTokenOrSign steps, but it returns true only when all of them succeed and
        /// never invokes SureDelegate.
        /// </summary>
        public static bool CompletDownConfigFile()
        {
            try {
                // 创建HTTP请求
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(SetupInfo.Current.url);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                // 获取响应流
                using (Stream responseStream = response.GetResponseStream())
                // 创建本地文件流
                using (Stream fileStream = new FileStream(SetupInfo.Current.AccountLocationPath, FileMode.Create))
                {
                    // 读取并写入文件
                    byte[] buffer = new byte[2048];
                    int bytesRead = responseStream.Read(buffer, 0, buffer.Length);
                    while (bytesRead > 0)
                    {
                        fileStream.Write(buffer, 0, bytesRead);

                        bytesRead = responseStream.Read(buffer, 0, buffer.Length);
                    }
                }

                if (File.Exists(SetupInfo.Current.AccountLocationPath))
                {
                    // 账户信息保存成功
                    string jsonData = File.ReadAllText(SetupInfo.Current.AccountLocationPath, Encoding.UTF8);


                    // 创建一个JavaScript序列化器
                    JavaScriptSerializer serializer = new JavaScriptSerializer();

                    // 将JSON数据转换为Dictionary<string, object>
                    Dictionary<string, object> dic = serializer.Deserialize<Dictionary<string, object>>(jsonData);


                    SetupInfo.Current.config_dic = dic;

                    PostClient.SetTokenOrSign();

                    return true;
                }
                else
                {
                    // 保存失败 
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a parse error or an exception from SetTokenOrSign, is
                // reported only as false.
                return false;
            }
        }

    }


    /// <summary>
    /// Holds no state apart from the shared Random; results are written to SetupInfo.Current rather
    /// than returned.
    /// </summary>
    public class InstallVersion{  // 程序版本交互

        /// <summary>
        /// versionDic is the config.version table flattened to strings, and ruleStr is a rule name
        /// such as "b". The table is read by key: "b" for the version, "b-name" for the package
        /// file and an optional "b-host" for its host. Example: {"b":"2.1","b-name":"Setup.exe"}
        /// with no host gives ConfigCurrentVersion "2.1", DownLoadURL Package_Start_Link +
        /// "Setup.exe" and a fallback built on AliyunPackageHost.
        /// </summary>
        public static void GetDownLoadURL(Dictionary<string, string> versionDic, string ruleStr, bool isGetDownLoad) {
            try {
                string akeys = "";
                foreach (string key in versionDic.Keys) {
                    if (!key.Contains("url")) {
                        if (akeys.Length == 0) {
                            akeys = versionDic[key];
                        } else {
                            akeys = akeys + '-' + versionDic[key];
                        }
                    }
                }
                
                // Only one-character rule names are looked up as version keys, so a longer rule
                // leaves ConfigCurrentVersion untouched. A missing one-character key throws into
                // the catch, so no URL is set.
                if (!string.IsNullOrEmpty(ruleStr) && ruleStr.Length < 2) {
                    SetupInfo.Current.ConfigCurrentVersion = versionDic[ruleStr];
                }

                string filenameKey = ruleStr + "-name";
                // Without a package name for the rule, the method returns before touching any
                // download state, so values from an earlier call stay.
                if (!versionDic.ContainsKey(filenameKey) || string.IsNullOrEmpty(versionDic[filenameKey])) {
                    return;
                }

                string downloadFileName = versionDic[filenameKey];
                string hostKey = ruleStr + "-host";
                string selectedDownloadHost = "";
                if (versionDic.ContainsKey(hostKey)) {
                    selectedDownloadHost = versionDic[hostKey];
                }

                // The DownloadCdnRole and BunnyHostResult setters also overwrite host_ab.txt and
                // host_fail.txt. Each call therefore records the chosen rule and clears the stored
                // result.
                SetupInfo.Current.DownloadCdnRole = ruleStr;
                SetupInfo.Current.DownloadCdnHost = string.IsNullOrWhiteSpace(selectedDownloadHost) ? SetupInfo.AliyunPackageHost : selectedDownloadHost.TrimEnd('/');
                // A blank host falls back to AliyunPackageHost, which IsAliyunHost accepts, so
                // IsBunnyDownloadRole is true only when the rule names a different host.
                SetupInfo.Current.IsBunnyDownloadRole = !IsAliyunHost(SetupInfo.Current.DownloadCdnHost);
                SetupInfo.Current.HasFallbackToAliyun = false;
                SetupInfo.Current.BunnyFirstDownloadReported = false;
                SetupInfo.Current.BunnyHostResult = "";
                // The fallback is always built on AliyunPackageHost, whichever host was chosen for
                // the primary URL.
                SetupInfo.Current.DownLoadFallbackURL = BuildPackageUrl(SetupInfo.AliyunPackageHost, downloadFileName);
                if (string.IsNullOrWhiteSpace(selectedDownloadHost)) {
                    SetupInfo.Current.DownLoadURL = SetupInfo.Current.Package_Start_Link + downloadFileName;
                } else {
                    SetupInfo.Current.DownLoadURL = BuildPackageUrl(selectedDownloadHost, downloadFileName);
                }
            } catch (Exception ex) {

            }
        }

        /// <summary>
        /// Joins host and file name with exactly one slash and appends /web/package unless the host
        /// already ends with it, ignoring case. Examples: host "H/web/package/" with "/s.exe" gives
        /// "H/web/package/s.exe"; host "H" with "s.exe" gives the same; a null or blank host gives
        /// Package_Start_Link + "s.exe".
        /// </summary>
        private static string BuildPackageUrl(string host, string fileName) {
            string normalizedFileName = (fileName ?? "").TrimStart('/');
            string normalizedHost = (host ?? "").Trim();

            if (string.IsNullOrEmpty(normalizedHost)) {
                return SetupInfo.Current.Package_Start_Link + normalizedFileName;
            }

            normalizedHost = normalizedHost.TrimEnd('/');
            if (normalizedHost.EndsWith("/web/package", StringComparison.OrdinalIgnoreCase)) {
                return normalizedHost + "/" + normalizedFileName;
            }

            return normalizedHost + "/web/package/" + normalizedFileName;
        }

        /// <summary>
        /// A blank host counts as the default host. When both strings parse as absolute URIs, only
        /// their host names are compared, ignoring case, so paths and trailing slashes don't
        /// matter; otherwise it falls back to a substring search for AliyunPackageHost.
        /// </summary>
        private static bool IsAliyunHost(string host) {
            if (string.IsNullOrWhiteSpace(host)) {
                return true;
            }

            Uri hostUri;
            Uri aliyunUri;
            if (Uri.TryCreate(host, UriKind.Absolute, out hostUri) &&
                Uri.TryCreate(SetupInfo.AliyunPackageHost, UriKind.Absolute, out aliyunUri)) {
                return string.Equals(hostUri.Host, aliyunUri.Host, StringComparison.OrdinalIgnoreCase);
            }

            return host.IndexOf(SetupInfo.AliyunPackageHost, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Acts only when dict has config and config has an isOpen key; the isOpen value itself is
        /// not read. The rule comes from locationRolePath if that file exists, otherwise from a
        /// weighted draw over config.ab_config, and it is written back either way before the URLs
        /// are derived. Any failure, such as a missing ab_config or version key, is swallowed and
        /// leaves ConfigRole unchanged.
        /// </summary>
        public static void SaveConfigFile(Dictionary<string, object> dict, bool isGetDownLoad = false) {
            try {
                string rule = "a"; // ALL 默认规则
                if (dict.ContainsKey("config")) {// 所有配置信息

                    Dictionary<string, object> config = dict["config"] as Dictionary<string, object>;
                    if (config.ContainsKey("isOpen")) // 配置项配置
                    {

                        // 1 . 规则  本地 应该是全程只拿一次
                        if (File.Exists(AccountConfig.locationRolePath)) {
                            rule = File.ReadAllText(AccountConfig.locationRolePath, Encoding.UTF8);
                        }
                        else {
                            //  对配置进行  流量化
                            ArrayList ar = (ArrayList)config["ab_config"];
                            // Each ab_config item is a JSON object; its values are turned into
                            // strings so configRuleTraffic can read the weight from the first
                            // pair, for example {"b":"0.7"}.
                            List<Dictionary<string, string>> ab_trafficArr = new List<Dictionary<string, string>>();
                            foreach (var item in ar) {
                                Dictionary<string, object> dic = item as Dictionary<string, object>;
                                Dictionary<string, string> citem = dic.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToString());
                                ab_trafficArr.Add(citem);
                            }

                            rule = configRuleTraffic(ab_trafficArr, true);
                        }
                        // Written even when the rule was just read; on a first run this creates
                        // the file, so later runs skip the draw.
                        Utils.TxtFileOverwrite(AccountConfig.locationRolePath, rule);

                        // 2 . 下载地址 安装版本 等等
                        Dictionary<string, object> versionDic = config["version"] as Dictionary<string, object>;
                        Dictionary<string, string> versionStringDic = versionDic.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToString());
                        GetDownLoadURL(versionStringDic, rule, isGetDownLoad);

                        // Set last, after GetDownLoadURL, so ConfigRole keeps its previous value
                        // when anything before this line throws.
                        SetupInfo.Current.ConfigRole = rule;
                    }

                }

            }
            catch (Exception ex) {

            }
        }



        /// <summary>
        /// One shared instance avoids reseeding between quick successive draws.
        /// </summary>
        static Random random = new Random();
        /// <summary>
        /// Each item's first pair maps a rule name to a weight given as a fraction. Weights become
        /// whole percentages, and a random number below their total picks the rule whose cumulative
        /// range covers it. Example: a=0.3 and b=0.7 give cumulative 30 and 100; a draw of 45 is
        /// not below 30 but is below 100, so "b" is returned. Null or empty input, a zero total or
        /// any exception returns "a".
        /// </summary>
        public static string configRuleTraffic(List<Dictionary<string, string>> ab_config,bool isDownLinkRule = false)
        {
          string rule = "a";
            try {
                if (ab_config != null && ab_config.Count > 0)
                {

                    int sum = 0;
                    foreach (var item1 in ab_config)
                    {

                        float floatValue = StrToFloat(item1.First().Value, isDownLinkRule);
                        float percentValue = floatValue * 100;
                        // Rounding after scaling keeps two decimal places of each weight, so 0.336
                        // counts as 34 rather than being truncated to 33.
                        sum += (int)Math.Round(percentValue);
                    }

                    // 生成 0 到 sum 之间的随机整数
                     int randomNumber = random.Next(0, sum);
                   
                    int calcSum = 0;
                    foreach (Dictionary<string, string> item in ab_config)
                    {
                        float calcFloatValue = StrToFloat(item.First().Value, isDownLinkRule);
                        float calcPercentValue = calcFloatValue * 100;
                        calcSum += (int)Math.Round(calcPercentValue); // 比 默认的 保留个小数点。

                        // The strict comparison makes each range half-open: with cumulative 30 and
                        // 100, draws 0 to 29 pick the first rule and 30 to 99 the second.
                        if (calcSum > randomNumber)
                        {
                            rule = item.First().Key;
                            return rule;
                        }
                    }
                }
            }
            catch (Exception ex) { }

            return rule;
        }


        // 字符串转为float
        public static float StrToFloat(object FloatString, bool isDownLinkRule = false)
        {
            if (FloatString != null)
            {
                float num = 0; // 按 zh-CN 文化信息解析 千分符 小数点符号
                float.TryParse(FloatString.ToString(),
                       NumberStyles.AllowLeadingWhite |
                       NumberStyles.AllowTrailingWhite |
                       NumberStyles.AllowLeadingSign |
                       NumberStyles.AllowDecimalPoint |
                       NumberStyles.AllowThousands |
                       NumberStyles.AllowExponent,
                       CultureInfo.GetCultureInfo("zh-CN"),
                       out num);
                return num;
            }
            else { 
              return 0;
            }
        }
    }
}
