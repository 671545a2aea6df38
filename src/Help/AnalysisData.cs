/*
 * Builds analytics event payloads from a cached set of standard sections plus per-event data. On
 * first use GetStandardData builds one dictionary with user "u", app "a", device "d", "id",
 * channel "c" and geo "g" entries. It then calls AddUserKid every time, which patches the cached
 * "u" section from SetupInfo and SendNetPowerTools.SemDic, so ad data filled in after startup
 * still reaches later events. GetAnalysisData makes a shallow copy of that dictionary per event
 * and adds the session id, event name, Unix time and the caller's parameters. SemUserInfoModel is
 * a plain property bag of attribution identifiers.
 */
using Newtonsoft.Json;
using PrintSetup.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace PrintSetup.Help
{
    /// <summary>
    /// Plain property bag of ad-attribution identifiers with no logic of its own.
    /// </summary>
    public class SemUserInfoModel
    {
        public string Groupid { get; set; }

        public string Y_adid { get; set; }

        public string FName { get; set; }

        public string Planid { get; set; }

        public string ID { get; set; }

        public string keywordid { get; set; }

        public string ad_id { get; set; }

        public string cid { get; set; } //回传CID

        public string yclid { get; set; }

        public string gclid { get; set; }
    }

    class AnalysisData
    {
        #region 私有参数
        /// <summary>
        /// These static fields are initialised once, when the class is first touched. SessionID is
        /// therefore one GUID for the whole process.
        /// </summary>
        private static string AppName = SetupInfo.Current.PackageName;
        private static string AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        public static string AppChannelName = SetupInfo.Current.Platform.ToString();
        private static string SessionID = System.Guid.NewGuid().ToString();
        /// <summary>
        /// Built lazily by GetStandardData and then reused, so the device and app sections reflect
        /// values from the first event of the process.
        /// </summary>
        private static Dictionary<string, object> StandardData = null;//默认参数
        // 统计数据
        private static int TotalEventCount = 0;

        #endregion
        /// <summary>
        /// The caller's eventParams is modified in place. Dictionary.Add throws if "active_tag" or
        /// "totalCount" already exists, so the same dictionary cannot be passed twice, and a null
        /// dictionary throws.
        /// </summary>
        public static Dictionary<string, object> GetAnalysisData(string eventName, Dictionary<string, object> eventParams)
        {
            // The count is 1-based and covers the whole process. The first event sends totalCount
            // "1", the third sends "3".
            TotalEventCount += 1;
            eventParams.Add("active_tag", "yes");
            eventParams.Add("totalCount", TotalEventCount.ToString());//事件计数

            // This copies only the top level. The nested "u", "a", "d" and "g" dictionaries are
            // shared, so later AddUserKid edits also show up in packages built earlier.
            var dataPackage = new Dictionary<string, object>(GetStandardData());// 默认数据复制
            dataPackage.Add("s", SessionID);
            dataPackage.Add("en", eventName);//事件名称
            DateTimeOffset dto = new DateTimeOffset(DateTime.Now);//事件时间
            long unixTime = dto.ToUnixTimeSeconds();
            dataPackage.Add("et", unixTime);//事件时间
            dataPackage.Add("ep", eventParams);
            return dataPackage;
        }

        //默认参数
        private static Dictionary<string, object> GetStandardData()
        {
            if (StandardData == null)
            {
                // Each character of MAC plus AppName is cast to a byte, keeping only its low 8
                // bits, before Base64 encoding. The result is a stable per-machine, per-app id.
                StandardData = new Dictionary<string, object>
                {
                    { "u", GetUserInfoData() },
                    { "a", GetAppInfoData() },
                    { "d", GetDeviceInfoData() },
                    { "id", Convert.ToBase64String((LocalInfoReader.Instance.MACAddress + AppName).Select(v => (byte)v).ToArray()) },
                    { "c", AppChannelName },
                    { "g", GetGeoInfoData() }
                };
            }
            // This runs on every call, not only on first build, so host and SEM fields can be
            // refreshed after the cache exists.
            AddUserKid();
            return StandardData;
        }

        //app 信息
        private static Dictionary<string, object> GetAppInfoData()
        {
            // "av" and "vc" both carry the assembly version, and "ns" and "fa" both carry the
            // channel name.
            Dictionary<string, object> info = new Dictionary<string, object>();
            try
            {
                info.Add("ad", AppName);
                info.Add("av", AppVersion);
                info.Add("vc", AppVersion);
                info.Add("ns", AppChannelName);
                info.Add("fa", AppChannelName);
                info.Add("g", "true");
                info.Add("sm", GetMD5WithString(AppName));
                return info;
            }
            catch (Exception ex)
            {
                // Add fails only on duplicate keys, so in practice this catch sees a failed MD5.
                // For example, a null AppName makes Encoding.GetBytes throw, and the dictionary is
                // returned without "sm".
                return info;
            }
        }
        //用户信息
        private static Dictionary<string, object> GetUserInfoData()
        {
            // SEM keys are copied once, when StandardData is first built. Key lookup is
            // case-sensitive, so "keywordid" matches but "keywordId" does not. Each value is cut
            // to 500 characters.
            try
            {
                var userInfo = new Dictionary<string, object>();
                userInfo.Add("ip", LocalInfoReader.Instance.IPAddress);
                //SEM相关
                if (SendNetPowerTools.SemDic != null)
                {
                    if (SendNetPowerTools.SemDic.Keys.Count > 0)
                    {
                        if (SendNetPowerTools.SemDic.ContainsKey("groupid"))
                        {
                            userInfo.Add("groupid", ClipStringToShort(SendNetPowerTools.SemDic["groupid"]));
                        }
                        if (SendNetPowerTools.SemDic.ContainsKey("planid"))
                        {
                            userInfo.Add("planid", ClipStringToShort(SendNetPowerTools.SemDic["planid"]));
                        }
                        if (SendNetPowerTools.SemDic.ContainsKey("keywordid"))
                        {
                            userInfo.Add("keywordid", ClipStringToShort(SendNetPowerTools.SemDic["keywordid"]));
                        }
                        if (SendNetPowerTools.SemDic.ContainsKey("y_adid"))
                        {
                            userInfo.Add("y_adid", ClipStringToShort(SendNetPowerTools.SemDic["y_adid"]));
                        }
                        if (SendNetPowerTools.SemDic.ContainsKey("yclid"))
                        {
                            userInfo.Add("yclid", ClipStringToShort(SendNetPowerTools.SemDic["yclid"]));
                        }
                        if (SendNetPowerTools.SemDic.ContainsKey("fName"))
                        {
                            userInfo.Add("fName", ClipStringToShort(SendNetPowerTools.SemDic["fName"]));
                        }
                    }
                }
                userInfo.Add("v", "false");//会话虚拟标识位
                return userInfo;
            }
            catch (Exception ex)
            {
                // The fallback keeps only the ip and "v" entries, so any SEM fields added before
                // the failure are dropped.
                var userInfo = new Dictionary<string, object>();
                userInfo.Add("ip", LocalInfoReader.Instance.IPAddress);
                userInfo.Add("v", "false");//会话虚拟标识位
                return userInfo;
            }
        }
        //设备信息
        private static Dictionary<string, object> GetDeviceInfoData()
        {
            // The same MAC string fills "d", "o" and "w". "fi" and "lu" both hold the build time,
            // which stays fixed for the process because StandardData is cached.
            var deviceInfo = new Dictionary<string, object>();
            DateTimeOffset dto = new DateTimeOffset(DateTime.Now);//事件时间
            long unixTime = dto.ToUnixTimeSeconds();
            deviceInfo.Add("d", LocalInfoReader.Instance.MACAddress);
            deviceInfo.Add("o", LocalInfoReader.Instance.MACAddress);
            deviceInfo.Add("w", LocalInfoReader.Instance.MACAddress);
            deviceInfo.Add("c", LocalInfoReader.Instance.Category);
            deviceInfo.Add("os", LocalInfoReader.Instance.OS);
            deviceInfo.Add("ov", LocalInfoReader.Instance.OSVersion);
            deviceInfo.Add("lg", LocalInfoReader.Instance.Language);
            deviceInfo.Add("db", LocalInfoReader.Instance.DeviceBrand);
            deviceInfo.Add("dm", LocalInfoReader.Instance.DeviceModels);
            deviceInfo.Add("pm", LocalInfoReader.Instance.PhysicalMemory);
            deviceInfo.Add("sh", LocalInfoReader.Instance.ScreenHeight);
            deviceInfo.Add("sw", LocalInfoReader.Instance.ScreenWidth);
            deviceInfo.Add("s", "2");
            deviceInfo.Add("fi", unixTime);
            deviceInfo.Add("lu", unixTime);
            deviceInfo.Add("biosUuid", LocalInfoReader.Instance.Uuid);
            deviceInfo.Add("cpuId", LocalInfoReader.Instance.CpuId);
            deviceInfo.Add("machineGuid", LocalInfoReader.Instance.MachineGUID);
            return deviceInfo;
        }
        //地域
        private static Dictionary<string, object> GetGeoInfoData()
        {
            var geoInfo = new Dictionary<string, object>();
            // TimeZone is a base UTC offset string such as "08:00:00" or "-05:00:00". Country is
            // the UI culture name, such as "en-US".
            geoInfo.Add("z", LocalInfoReader.Instance.TimeZone);
            geoInfo.Add("c", LocalInfoReader.Instance.Country);
            return geoInfo;
        }

        /// <summary>
        /// Patches the cached "u" dictionary and must run after StandardData exists; otherwise the
        /// exception is swallowed. host_ab and host_fail are overwritten on each call. SEM keys are
        /// copied only while "kid" is absent. Once kid is set, later SEM changes are ignored. If no
        /// keyword key is present, kid never gets set and the keys are recopied on every call.
        /// </summary>
        public static void AddUserKid()
        {
            try
            {
                StandardData.TryGetValue("u", out object userInfo);
                var user_Info = userInfo as Dictionary<string, object>;
                // host_ab is set only when both a CDN role and a download URL are configured. A
                // role without a URL leaves any earlier host_ab untouched.
                if (!string.IsNullOrEmpty(SetupInfo.Current.DownloadCdnRole) && !string.IsNullOrEmpty(SetupInfo.Current.DownLoadURL))
                {
                    user_Info["host_ab"] = ClipStringToShort(SetupInfo.Current.DownloadCdnRole);
                }
                if (!string.IsNullOrEmpty(SetupInfo.Current.BunnyHostResult))
                {
                    user_Info["host_fail"] = ClipStringToShort(SetupInfo.Current.BunnyHostResult);
                }
                if (!user_Info.ContainsKey("kid"))
                {
                    if (SendNetPowerTools.SemDic != null && SendNetPowerTools.SemDic.Keys.Count > 0)
                    {
                        // The three spellings are tried in order and the first one present wins,
                        // for example "keywordId" before "keywordid". An explicitly null value
                        // also leaves kid unset.
                        var kidValue = GetSemValue(new string[] { "keywordId", "keywordid", "KeyWordID" });
                        if (kidValue != null) user_Info["kid"] = ClipStringToShort(kidValue);

                        if (SendNetPowerTools.SemDic.ContainsKey("groupid"))
                        {
                            user_Info["groupid"] = ClipStringToShort(SendNetPowerTools.SemDic["groupid"]);
                        }
                        if (SendNetPowerTools.SemDic.ContainsKey("planid"))
                        {
                            user_Info["planid"] = ClipStringToShort(SendNetPowerTools.SemDic["planid"]);
                        }
                        if (SendNetPowerTools.SemDic.ContainsKey("keywordid"))
                        {
                            user_Info["keywordid"] = ClipStringToShort(SendNetPowerTools.SemDic["keywordid"]);
                        }
                        if (SendNetPowerTools.SemDic.ContainsKey("y_adid"))
                        {
                            user_Info["y_adid"] = ClipStringToShort(SendNetPowerTools.SemDic["y_adid"]);
                        }
                        if (SendNetPowerTools.SemDic.ContainsKey("yclid"))
                        {
                            user_Info["yclid"] = ClipStringToShort(SendNetPowerTools.SemDic["yclid"]);
                        }
                        if (SendNetPowerTools.SemDic.ContainsKey("fName"))
                        {
                            user_Info["fName"] = ClipStringToShort(SendNetPowerTools.SemDic["fName"]);
                        }
                    }
                    StandardData["u"] = user_Info;
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Returns the value for the first key found in the order given, or null if SemDic is null
        /// or no key matches.
        /// </summary>
        private static object GetSemValue(params string[] keys)
        {
            if (SendNetPowerTools.SemDic == null) return null;
            foreach (var k in keys)
            {
                if (SendNetPowerTools.SemDic.ContainsKey(k)) return SendNetPowerTools.SemDic[k];
            }
            return null;
        }

        // 计算一个字符串的MD5值，并返回32位小写MD5值
        public static string GetMD5WithString(string source)
        {
            // MD5 gives 16 bytes. Convert.ToString(b, 16) gives lower-case hex without a leading
            // zero, and PadLeft restores it: 0x0a becomes "a", then "0a". A null source throws
            // here because this method has no catch.
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] txtbyte = Encoding.UTF8.GetBytes(source);
            byte[] temp = md5.ComputeHash(txtbyte, 0, txtbyte.Length);
            md5.Clear();
            string str = string.Empty;
            for (int i = 0; i < temp.Length; i++)
            {
                str += Convert.ToString(temp[i], 16).PadLeft(2, '0');
            }
            // 16 bytes at two characters each already give 32 characters, so this padding never
            // adds anything.
            str = str.PadLeft(32, '0');
            return str;
        }

        /// <summary>
        /// Dots become hyphens and the channel name is appended. For example, "1.2.3" with channel
        /// "Web" becomes "1-2-3-Web.vid".
        /// </summary>
        public static string ChangeChannelVersionCode(string versionCode)
        {
            try
            {
                string vcode = "";
                List<string> listVCode = new List<string>(versionCode.Split('.'));
                foreach (var code in listVCode)
                {
                    // An empty segment at the start is absorbed, so ".5" becomes "5". An empty
                    // segment later is kept, so "1..2" becomes "1--2". A null versionCode throws
                    // and returns "source.vid".
                    if (string.IsNullOrEmpty(vcode))
                    {
                        vcode = code;
                    }
                    else
                    {
                        vcode += "-" + code;
                    }
                }
                vcode = vcode + "-" + AppChannelName;
                return vcode + ".vid";
            }
            catch (Exception ex)
            {
                return "source.vid";
            }
        }

        /// <summary>
        /// Null or empty input returns "". A 500-char string is returned unchanged, and a longer
        /// string comes back cut to 500 chars.
        /// </summary>
        public static string ClipStringToShort(object msg)
        {
            try
            {
                string tempMsg = msg?.ToString();
                if (!string.IsNullOrEmpty(tempMsg))
                {
                    return tempMsg.Length > 500 ? tempMsg.Substring(0, 500) : tempMsg;
                }
                return "";
            }
            catch (Exception ex)
            {
                return "";
            }
        }
    }

}
