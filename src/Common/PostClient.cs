/*
 * Copies the token, sign, secret and domain keys from SetupInfo.Current.config_dic into their
 * fields, and fetches the SEM record for an exe name. SetTokenOrSign does nothing until config_dic
 * has been filled; GetSEMInfoGoogleAds blocks on the retrying GET and gives an empty dictionary on
 * any failure.
 */
using Newtonsoft.Json;
using PrintSetup.Help;
using System;
using System.Collections.Generic;

namespace PrintSetup.Common
{
    public static class PostClient
    {
        // 配置文件里的 token / sign / secret / domain，缺少的键保留原值
        public static void SetTokenOrSign()
        {
            Dictionary<string, object> dic = SetupInfo.Current.config_dic;
            if (dic == null)
            {
                return;
            }
            object value;
            // Convert.ToString turns a null value into an empty string, so a key that is present
            // with a null value clears the field.
            if (dic.TryGetValue("token", out value)) SetupInfo.Current.config_token = Convert.ToString(value);
            if (dic.TryGetValue("sign", out value)) SetupInfo.Current.config_sign = Convert.ToString(value);
            if (dic.TryGetValue("secret", out value)) SetupInfo.Current.config_secret = Convert.ToString(value);
            if (dic.TryGetValue("domain", out value)) SetupInfo.Current.config_domain = Convert.ToString(value);
        }

        // 获取 exe 名字对应的 SEM 数据，失败时返回空集合
        public static Dictionary<string, object> GetSEMInfoGoogleAds(string exeName, int retryCount)
        {
            try
            {
                ApiHelper apiHelper = new ApiHelper(SetupInfo.Current.SemHost);
                string json = apiHelper.RetryHttpGetAsync("pull/record/getSemInfo", new { exeName }, retryCount).Result;
                // A response body holding the JSON literal null deserializes to null, hence the
                // fallback.
                return JsonConvert.DeserializeObject<Dictionary<string, object>>(json) ?? new Dictionary<string, object>();
            }
            catch (Exception)
            {
                return new Dictionary<string, object>();
            }
        }
    }
}
