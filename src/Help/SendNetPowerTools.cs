/*
 * Holds the shared SEM dictionary and posts one analytics event to the SEM host. The payload comes
 * from AnalysisData.GetAnalysisData with the value wrapped under "value". Every error, from
 * building, serializing or sending, is swallowed, so tracking never interrupts the caller.
 */
using Newtonsoft.Json;
using PrintSetup.Common;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace PrintSetup.Help
{
    public class SendNetPowerTools
    {
        public static Dictionary<string, object> SemDic; // SEM 数据

        // 统计事件，发送到 SEM 服务的 push/record/event，不向调用方抛出异常
        public static void TrackInstallerCheck(string eventName, string value)
        {
            try
            {
                Dictionary<string, object> data = AnalysisData.GetAnalysisData(eventName, new Dictionary<string, object> { { "value", value } });
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    // TrimEnd keeps a host that ends in a slash from producing a double slash.
                    client.UploadString(SetupInfo.Current.SemHost.TrimEnd('/') + "/push/record/event", JsonConvert.SerializeObject(data));
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
