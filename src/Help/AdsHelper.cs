/*
 * Resolves ad-attribution data for the running installer and stores it in the shared
 * SendNetPowerTools.SemDic dictionary. Results are cached as files in a per-account folder under
 * the roaming application data directory. On first run the method records the executable's file
 * name in ExeName.txt and keeps a pointer file that names whose JSON cache to load. If that cache
 * exists it is loaded and no request is made. Otherwise PostClient.GetSEMInfoGoogleAds is called
 * on a worker thread, and the result is written as indented JSON named after the current
 * executable and read back. On every path that is not cut short by the swallowed outer exception,
 * SemDic ends non-null and holds an "fName" entry.
 */
using Newtonsoft.Json;
using PrintSetup.Common;
using PrintSetup.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace PrintSetup.Help
{
    public class AdsHelper
    {
        public static string PrintDriverAdvertisementDataFilePath;
        /// <summary>
        /// Base name of the pointer file ("PrintDriver_Ads_Official.txt"). Its content is an
        /// executable name, not ad data, and that name selects which "&lt;name&gt;.json" cache gets
        /// loaded.
        /// </summary>
        private static string PrintDriverAdvertisement = "PrintDriver_Ads_Official";
        /// <summary>
        /// Because this is async void, callers cannot await it and get no exception back. SemDic
        /// may still be unfilled when the caller resumes after the network await, so readers of
        /// SemDic must handle it arriving later.
        /// </summary>
        public static async void GetAdvertisementByFileNameAsync()
        {
            try
            {
                // exeName keeps its extension, so a process named "Setup_x.exe" uses the cache
                // file "Setup_x.exe.json".
                string exePath = Process.GetCurrentProcess().MainModule.FileName;
                string exeName = Path.GetFileName(exePath);
                string ApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string filePath = Path.Combine(ApplicationData, SetupInfo.Current.AccountFolder);
                if (!Directory.Exists(filePath))
                {
                    Directory.CreateDirectory(filePath);
                }
                // 先读取是否已经存在exe name
                string exeNameFilePath = Path.Combine(filePath, "ExeName.txt");
                // Only the first name ever written is kept. A later run under a different file
                // name still reports the first name as the fallback "fName".
                string savedExeName = File.Exists(exeNameFilePath)
                    ? File.ReadAllText(exeNameFilePath, Encoding.UTF8)
                    : null;

                if (string.IsNullOrWhiteSpace(savedExeName))
                {
                    File.WriteAllText(exeNameFilePath, exeName, Encoding.UTF8);
                    savedExeName = exeName;
                }
                string PrintAdvertisementFilePath = Path.Combine(filePath, PrintDriverAdvertisement + ".txt");
                if (!File.Exists(PrintAdvertisementFilePath))
                {
                    // First run: the pointer is set to the current executable, and control falls
                    // through to the fetch below because no cache can exist yet.
                    File.WriteAllText(PrintAdvertisementFilePath, exeName, Encoding.UTF8);
                }
                else
                {
                    var adsExeName = File.ReadAllText(PrintAdvertisementFilePath);
                    // Pointer content "Setup_x.exe" resolves to "<folder>\Setup_x.exe.json".
                    var dataPath = Path.Combine(filePath, adsExeName + ".json");
                    if (File.Exists(dataPath))
                    {
                        PrintAdvertisementFilePath = dataPath;
                        var json = File.ReadAllText(PrintAdvertisementFilePath);
                        SendNetPowerTools.SemDic =
                        JsonConvert.DeserializeObject<Dictionary<string, object>>(json) ?? new Dictionary<string, object>();

                        // 兜底：如果 Ads 数据里没有 fName，就写入保存的 exeName
                        if (!SendNetPowerTools.SemDic.ContainsKey("fName"))
                            SendNetPowerTools.SemDic["fName"] = savedExeName;

                        // A cache hit ends the method here with no network call, so the tracking
                        // events below fire only on a fresh fetch.
                        return;
                    }
                    else
                    {
                        // The pointer names a cache that is missing, so it is re-pointed at the
                        // current executable before fetching.
                        File.WriteAllText(PrintAdvertisementFilePath, exeName, Encoding.UTF8);
                    }
                }
                PrintAdvertisementFilePath = Path.Combine(filePath, exeName + ".json");
                if (!File.Exists(PrintAdvertisementFilePath))
                {
                    Dictionary<string, object> data = new Dictionary<string, object>();

                    // The fetch runs on a pool thread so the calling thread is not held during the
                    // request.
                    await Task.Run(() =>
                    {
                        data = PostClient.GetSEMInfoGoogleAds(exeName, 3);
                    });

                    // A null or empty result writes nothing. The next run then finds the pointer
                    // but no JSON, re-points it, and fetches again.
                    if (data != null && data.Any())
                    {
                        string advertisementJson = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
                        File.WriteAllText(PrintAdvertisementFilePath, advertisementJson);
                        try
                        {
                            // The data is read back from the file rather than used directly, so
                            // SemDic holds the same deserialized value types as on the cache-hit
                            // path.
                            var json = File.ReadAllText(PrintAdvertisementFilePath);
                            var msg = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                            SendNetPowerTools.SemDic = msg ?? new Dictionary<string, object>();

                            // 兜底：如果 Ads 数据里没有 fName，就写入保存的 exeName
                            if (!SendNetPowerTools.SemDic.ContainsKey("fName"))
                                SendNetPowerTools.SemDic["fName"] = savedExeName;

                            SendNetPowerTools.TrackInstallerCheck("AdvertisementSaveSucess", "succ");
                        }
                        catch (Exception ex)
                        {
                            SendNetPowerTools.TrackInstallerCheck("AdvertisementSaveFail", "");
                        }
                    }
                }
                // This covers the paths where nothing was fetched or the fetch failed, so
                // consumers still get a dictionary with "fName".
                if (SendNetPowerTools.SemDic == null)  SendNetPowerTools.SemDic = new Dictionary<string, object>();
                if (!SendNetPowerTools.SemDic.ContainsKey("fName")) SendNetPowerTools.SemDic["fName"] = savedExeName;
  

            }
            catch (Exception)
            {
            }
        }
    }
}
