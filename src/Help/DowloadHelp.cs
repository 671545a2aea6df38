/*
 * Fetches the download-URL record for an executable name from the SemHost
 * "pull/record/getDownloadUrl" endpoint and maps the JSON into DownloaDataModel. GetDowloadData
 * blocks its caller until the request and parsing finish.
 */
using Newtonsoft.Json;
using PrintSetup.Common;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace PrintSetup.Help
{
    public class DowloadHelp
    {
        private static async Task<string> GetDowloadJson(string exeName)
        {
            string baseUrl = SetupInfo.Current.SemHost;
            string endpoint = "pull/record/getDownloadUrl";
            var parameters = new { exeName = exeName };
            ApiHelper apiHelper = new ApiHelper(baseUrl);
            string json = await apiHelper.GetApiResponseAsync(endpoint, parameters);
            return json;
        }
        public static DownloaDataModel GetDowloadData(string packageName)
        {
            // The async chain runs inside Task.Run, so its awaits do not resume on the caller's
            // synchronization context, and blocking on Result below does not wait on a context the
            // caller holds. HTTP or parse failures surface from Result as AggregateException.
            var data = Task.Run(async () =>
            {
                string json = await GetDowloadJson(packageName);
                JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();
                return jsonSerializer.Deserialize<DownloaDataModel>(json);
            });
            return data.Result;
        }
    }
    /// <summary>
    /// Shape of the server's reply. Data is a string, presumably the download URL, and is not
    /// parsed further here.
    /// </summary>
    public class DownloaDataModel
    {
        public bool Succ { get; set; }
        public int StatusCode { get; set; }
        public string Msg { get; set; }
        public string Data { get; set; }
        public long Time { get; set; }
    }
}
