/*
 * A small GET client that turns a parameter object's public properties into a query string.
 * GetApiResponseAsync returns the body for a success status and throws HttpRequestException
 * otherwise. RetryHttpGetAsync repeats that call after a two-second pause. Each instance holds
 * only its base URL, and all instances share one static HttpClient.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PrintSetup.Help
{
    public class ApiHelper
    {
        private static readonly HttpClient _httpClient = new HttpClient();
        private readonly string _baseUrl;

        public ApiHelper(string baseUrl)
        {
            _baseUrl = baseUrl;
        }

        public async Task<string> GetApiResponseAsync(string endpoint, object parameters)
        {
            string requestUrl = BuildRequestUrl(endpoint, parameters);

            try
            {
                using (HttpResponseMessage response = await _httpClient.GetAsync(requestUrl))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        string content = await response.Content.ReadAsStringAsync();
                        return content;
                    }
                    else
                    {
                        // This is thrown inside the try, so the catch below re-wraps it and its
                        // message gains a prefix. The inner exception is not kept.
                        throw new HttpRequestException($"请求失败: {response.StatusCode}");
                    }

                }
            }
            catch (HttpRequestException ex)
            {
                // Only HttpRequestException is caught. Other failures, such as a timeout surfacing
                // as TaskCanceledException, propagate unchanged and are not retried by
                // RetryHttpGetAsync.
                throw new HttpRequestException("HTTP请求异常: " + ex.Message);
            }
        }

        /// <summary>
        /// retryCount is the total number of attempts. A value of 3 allows up to three requests,
        /// with a two-second wait after every failure including the last. A value of 0 or less
        /// throws at once without sending anything.
        /// </summary>
        public async Task<string> RetryHttpGetAsync(string endpoint, object parameters, int retryCount)
        {
            int currentRetry = 0;

            while (currentRetry < retryCount)
            {
                try
                {
                    return await GetApiResponseAsync(endpoint, parameters);
                }
                catch (HttpRequestException ex)
                {
                    currentRetry++;
                    Console.WriteLine($"请求失败，重试次数：{currentRetry}");
                    await Task.Delay(2000); // 等待一段时间后重试
                }
            }
            throw new HttpRequestException($"达到最大重试次数({retryCount})，仍然无法成功获取响应。");
        }

        private string BuildRequestUrl(string endpoint, object parameters)
        {
            // 构建请求URL
            string queryString = string.Join("&", parameters.GetType().GetProperties()
                .Select(prop => $"{prop.Name}={Uri.EscapeDataString(prop.GetValue(parameters)?.ToString() ?? "")}"));

            string url = $"{_baseUrl.TrimEnd('/')}/{endpoint.Trim('/')}?{queryString}";
            return url;
        }
    }
}
