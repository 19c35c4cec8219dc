/*
 * Looks up the public IP and location seen through a SOCKS5 proxy and turns them into a short
 * display string of the form <ip> (region-city-ISP). CheckIpResultAsync sends its requests through
 * one HttpClient bound to the proxy, first to a custom JSON endpoint and then, unless the failure
 * points at the proxy itself, to ip-api.com. Success, Failure and FormatInfo convert answers and
 * exceptions into IpCheckResult, with Failure sorting exceptions by type and message text into
 * tunnel, interrupted, timeout or generic cases. CheckIpAsync collapses that result to a single
 * string. BackendEnsureResult, a separate success-or-failure record with factory methods, shares
 * the file.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace MProcessClient.Services
{
    public class IpCheckerService
    {
        /// <summary>
        /// Property names are lowercase to match the JSON field names exactly, since JsonSerializer
        /// matches names case-sensitively by default.
        /// </summary>
        public class IpInfo
        {
            public string? status { get; set; }
            public string? message { get; set; }
            public string? query { get; set; }      // IP Address
            public string? country { get; set; }
            public string? regionName { get; set; } // Province
            public string? city { get; set; }       // City
            public string? isp { get; set; }        // ISP (e.g. Telecom)
        }

        public class CustomIpInfo
        {
            public string? ip { get; set; }
            public string? country { get; set; }
            public string? region { get; set; }
            public string? city { get; set; }
            public string? area { get; set; }
            public string? isp { get; set; }
        }

        public class IpCheckResult
        {
            public bool Success { get; set; }
            public string DisplayText { get; set; } = "";
            public string ErrorMessage { get; set; } = "";
            public bool IsTimeout { get; set; }
            public bool IsProxyTunnelError { get; set; }
        }

        private const string CUSTOM_IP_API = "http://203.0.113.10:34567/?json=true";
        /// <summary>
        /// fields limits the reply to the IpInfo properties, and lang asks for Chinese names, which
        /// FormatInfo's country check handles alongside the English form.
        /// </summary>
        private const string FALLBACK_IP_API = "http://ip-api.com/json?fields=status,message,query,country,regionName,city,isp&lang=zh-CN";

        public async Task<string> CheckIpAsync(string proxyHost, int proxyPort, string? username = null, string? password = null)
        {
            IpCheckResult result = await CheckIpResultAsync(proxyHost, proxyPort, username, password);
            // Failures become text prefixed with Error:, for example Error: Check Failed
            // (Unknown).
            return result.Success ? result.DisplayText : $"Error: {result.ErrorMessage}";
        }

        public async Task<IpCheckResult> CheckIpResultAsync(string proxyHost, int proxyPort, string? username = null, string? password = null)
        {
            try
            {
                // Configure SOCKS5 Proxy
                var proxyUri = new Uri($"socks5://{proxyHost}:{proxyPort}");
                var proxy = new WebProxy(proxyUri);
                
                // Credentials are attached only when a username is given; the password may still
                // be null.
                if (!string.IsNullOrEmpty(username))
                {
                    proxy.Credentials = new NetworkCredential(username, password);
                }

                // ConnectTimeout caps each connection attempt, while client.Timeout below caps a
                // whole request; when the latter expires HttpClient throws TaskCanceledException,
                // which Failure treats as a timeout.
                var handler = new SocketsHttpHandler
                {
                    Proxy = proxy,
                    UseProxy = true,
                    ConnectTimeout = TimeSpan.FromSeconds(5) // 直接在 Socket 层设置 5 秒快速超时
                };

                // The client owns the handler and disposes it along with itself, so both requests
                // below use the same proxy settings.
                using var client = new HttpClient(handler);
                client.Timeout = TimeSpan.FromSeconds(10); // 总体超时时间为 10 秒

                // 1. 优先尝试自定义 IP API
                try 
                {
                    string json = await client.GetStringAsync(CUSTOM_IP_API);
                    var customInfo = JsonSerializer.Deserialize<CustomIpInfo>(json);
                    
                    // A reply without an ip value falls through to the fallback endpoint, as does
                    // any error not blamed on the proxy.
                    if (customInfo != null && !string.IsNullOrEmpty(customInfo.ip))
                    {
                        // 转换为内部格式以复用 FormatInfo
                        var broadInfo = new IpInfo
                        {
                            status = "success",
                            query = customInfo.ip,
                            country = customInfo.country,
                            regionName = customInfo.region,
                            city = customInfo.city,
                            isp = customInfo.isp
                        };
                        return Success(FormatInfo(broadInfo));
                    }
                }
                catch (Exception ex)
                {
                    IpCheckResult customFailure = Failure(ex);
                    // The interrupted case is recognised by its display text because Failure sets
                    // no flag for it.
                    if (customFailure.IsTimeout || customFailure.IsProxyTunnelError || customFailure.DisplayText == "代理连接中断")
                    {
                        return customFailure;
                    }

                    // 落到 ip-api.com 是为了兼容自定义 API 临时挂掉的情况；代理本身不可用时应直接反馈失败。
                }

                // 2. Request IP Info from ip-api.com
                string fallbackJson = await client.GetStringAsync(FALLBACK_IP_API);
                var info = JsonSerializer.Deserialize<IpInfo>(fallbackJson);
                
                if (info != null)
                {
                    // ip-api.com reports errors in the body with status fail, so a successful HTTP
                    // response still needs this check.
                    if (info.status == "fail")
                    {
                        return new IpCheckResult
                        {
                            Success = false,
                            DisplayText = "查询失败",
                            ErrorMessage = string.IsNullOrWhiteSpace(info.message) ? "IP API returned fail" : info.message
                        };
                    }
                    
                    return Success(FormatInfo(info));
                }
                
                // Reached only when the body deserializes to null, such as the literal JSON null.
                return new IpCheckResult { Success = false, DisplayText = "查询失败", ErrorMessage = "Check Failed (Unknown)" };
            }
            catch (Exception ex)
            {
                return Failure(ex);
            }
        }

        /// <summary>
        /// Success is false when the text is blank or starts with Error:, so an error string from
        /// FormatInfo becomes a failed result; ErrorMessage keeps the raw text either way.
        /// </summary>
        private static IpCheckResult Success(string displayText)
        {
            return new IpCheckResult
            {
                Success = !string.IsNullOrWhiteSpace(displayText) && !displayText.StartsWith("Error:", StringComparison.OrdinalIgnoreCase),
                DisplayText = string.IsNullOrWhiteSpace(displayText) ? "查询失败" : displayText,
                ErrorMessage = displayText
            };
        }

        private static IpCheckResult Failure(Exception ex)
        {
            string detail = BuildExceptionMessage(ex);
            string loweredDetail = detail.ToLowerInvariant();
            // Checks both the exception type and the flattened message chain, so a timeout
            // reported only by an inner exception is still caught.
            bool timeout = ex is TaskCanceledException || ex is OperationCanceledException || ex is TimeoutException
                           || loweredDetail.Contains("connecttimeout") || loweredDetail.Contains("operation was canceled");
            bool proxyTunnelError = loweredDetail.Contains("proxy tunnel")
                                    || loweredDetail.Contains("establishing a connection to the proxy tunnel");
            bool connectionInterrupted = loweredDetail.Contains("unable to read data from the transport connection")
                                         || loweredDetail.Contains("io operation")
                                         || loweredDetail.Contains("i/o operation")
                                         || detail.Contains("已中止");
            // Tunnel errors take precedence over interruption, and interruption over timeout, so a
            // canceled request whose inner message mentions an I/O operation shows as interrupted
            // while IsTimeout stays true.
            string displayText = proxyTunnelError ? "代理隧道建立失败" :
                                 connectionInterrupted ? "代理连接中断" :
                                 timeout ? "代理连接超时" : "查询失败";
            return new IpCheckResult
            {
                Success = false,
                DisplayText = displayText,
                ErrorMessage = detail,
                IsTimeout = timeout,
                IsProxyTunnelError = proxyTunnelError
            };
        }

        /// <summary>
        /// Appends each inner message in parentheses, so an exception A wrapping B wrapping C gives
        /// A (B) (C), which Failure then searches as one string.
        /// </summary>
        private static string BuildExceptionMessage(Exception ex)
        {
            string message = ex.Message;
            Exception? inner = ex.InnerException;
            while (inner != null)
            {
                message += " (" + inner.Message + ")";
                inner = inner.InnerException;
            }
            return message;
        }

        private string FormatInfo(IpInfo info)
        {
            if (info.status == "fail")
                return $"Error: {info.message}";

            var locationParts = new List<string>();
            // Format: IP (国家-省份-城市-运营商)
            // 1. If country is NOT China, include it
            // 2. Region and city follow, then the ISP
            
            if (!string.IsNullOrEmpty(info.country) && info.country != "中国" && info.country != "China")
            {
                locationParts.Add(info.country);
            }

            if (!string.IsNullOrEmpty(info.regionName))
            {
                locationParts.Add(info.regionName);
            }

            // The city is dropped when it equals the region: region X, city X and ISP Y give <ip>
            // (X-Y), while a country Z outside China with region R and city C gives <ip>
            // (Z-R-C-ISP).
            if (!string.IsNullOrEmpty(info.city) && info.city != info.regionName) // Avoid duplicate like Beijing-Beijing
            {
                locationParts.Add(info.city);
            }

            if (!string.IsNullOrEmpty(info.isp))
            {
                locationParts.Add(IspTranslator.Translate(info.isp)); // ISP
            }

            // With no parts at all, a fixed placeholder stands in for the location, and another
            // one stands in for a missing IP below.
            string locationStr = locationParts.Count > 0 
                ? string.Join("-", locationParts) 
                : "未知位置";

            return $"{info.query ?? "未知IP"} ({locationStr})";
        }
    }

    /// <summary>
    /// Outcome of making sure a backend is ready; Ok leaves Detail and BackendPath empty and
    /// FailureKind at None, while Fail carries the failure kind and optional detail and path.
    /// BackendSessionState uses Ok() as its default.
    /// </summary>
    public class BackendEnsureResult
    {
        public bool Success { get; set; }
        public BackendEnsureFailureKind FailureKind { get; set; }
        public string Message { get; set; } = "";
        public string Detail { get; set; } = "";
        public string BackendPath { get; set; } = "";

        public static BackendEnsureResult Ok(string message = "Backend is ready")
        {
            return new BackendEnsureResult
            {
                Success = true,
                FailureKind = BackendEnsureFailureKind.None,
                Message = message
            };
        }

        public static BackendEnsureResult Fail(BackendEnsureFailureKind kind, string message, string detail = "", string backendPath = "")
        {
            return new BackendEnsureResult
            {
                Success = false,
                FailureKind = kind,
                Message = message,
                Detail = detail,
                BackendPath = backendPath
            };
        }
    }
}
