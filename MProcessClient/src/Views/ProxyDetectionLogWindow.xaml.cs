/*
 * Shows a live, step-by-step log of one proxy check, either standard or deep, and writes the
 * outcome back onto the proxy object it was given. Detection starts only once the window has
 * loaded, so every named element exists before the first progress report arrives. The detection
 * service reports progress through a callback that UpdateStep turns into step-card updates. When
 * the service returns, RunDetection copies the result onto the proxy and switches the header,
 * badges and result or error card to the final state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MProcessClient.Models;
using MProcessClient.Services;
using Color = System.Windows.Media.Color;

namespace MProcessClient.Views
{
    public partial class ProxyDetectionLogWindow : Window
    {
        private static readonly SolidColorBrush SuccessBrush = new(Color.FromRgb(0x4A, 0xDE, 0x80));
        private static readonly SolidColorBrush ErrorBrush = new(Color.FromRgb(0xF8, 0x71, 0x71));
        private static readonly SolidColorBrush ActiveBrush = new(Color.FromRgb(0x81, 0x8C, 0xF8));

        /// <summary>
        /// The window only reads the service; all results flow back through the shared ProxyConfig
        /// instance, so the caller sees the new status after the window closes.
        /// </summary>
        private readonly ProxyDetectionService _detectionService;
        private readonly ProxyConfig _proxy;
        private readonly bool _isDeep;
        private readonly string _testHost;

        public ProxyDetectionLogWindow(ProxyConfig proxy, ProxyDetectionService detectionService, bool isDeep = false, string testHost = "global.bing.com")
        {
            InitializeComponent();
            _proxy = proxy;
            _detectionService = detectionService;
            _isDeep = isDeep;
            _testHost = testHost;

            InfoAddress.Text = $"{proxy.ProxyHost}:{proxy.ProxyPort}";
            InfoType.Text = "SOCKS5";
            InfoAuth.Text = string.IsNullOrEmpty(proxy.ProxyUser) ? "无需认证" : $"{proxy.ProxyUser} / ******";
            SubtitleText.Text = $"{proxy.ProxyHost}:{proxy.ProxyPort}";

            // Deep mode shows the extra sixth step card and enlarges the window to make room for
            // it.
            if (isDeep)
            {
                Title = "深度检测";
                TitleText.Text = "正在深度检测...";
                Step6Card.Visibility = Visibility.Visible;
                Height = 700;
            }

            Loaded += async (_, _) => await RunDetection();
        }

        private async System.Threading.Tasks.Task RunDetection()
        {
            StatusText.Text = _isDeep ? "正在深度检测..." : "正在检测...";

            // Both modes probe the same test host on port 80, and each progress callback is
            // marshalled with Dispatcher.Invoke so UpdateStep always touches controls on the
            // window's UI thread.
            var result = _isDeep
                ? await _detectionService.DeepDetectAsync(_proxy, (step, detail, success) =>
                    Dispatcher.Invoke(() => UpdateStep(step, detail, success)), _testHost, 80)
                : await _detectionService.DetailedDetectAsync(_proxy, (step, detail, success) =>
                    Dispatcher.Invoke(() => UpdateStep(step, detail, success)), _testHost, 80);

            // Earlier IP info is kept when this run found none, but ErrorMessage is always
            // overwritten, so a null clears a message from a previous check.
            _proxy.Status = result.Status;
            _proxy.Latency = result.Latency;
            if (result.IpInfo != null) _proxy.IpInfo = result.IpInfo;
            _proxy.LastCheckTime = DateTime.Now;
            _proxy.ErrorMessage = result.ErrorMessage;

            Dispatcher.Invoke(() =>
            {
                if (result.Success)
                {
                    StatusIcon.Text = "✅";
                    StatusIndicator.Background = new SolidColorBrush(Color.FromArgb(0x33, 0x4A, 0xDE, 0x80));
                    TitleText.Text = _isDeep ? "深度检测完成" : "检测完成";
                    LatencyBadge.Visibility = Visibility.Visible;
                    LatencyText.Text = $"{result.Latency}ms";
                    ResultCard.Visibility = Visibility.Visible;
                    ResultIp.Text = result.IpInfo?.Ip ?? "未知";
                    ResultLocation.Text = result.IpInfo?.FormattedDisplay ?? "未知";
                    ResultLatency.Text = $"{result.Latency}ms";

                    // The UDP row appears only for a deep check whose result carries a value;
                    // setting its height to Auto lets it size to its content.
                    if (_isDeep && result.UdpSupported.HasValue)
                    {
                        ResultUdpRow.Height = GridLength.Auto;
                        ResultUdp.Text = result.UdpSupported.Value ? "✓ 支持" : "✗ 不支持";
                        ResultUdp.Foreground = result.UdpSupported.Value ? SuccessBrush : ErrorBrush;
                    }

                    StatusText.Text = _isDeep ? $"深度检测完成 · {result.Latency}ms" : $"检测完成 · {result.Latency}ms";
                }
                else
                {
                    StatusIcon.Text = "❌";
                    StatusIndicator.Background = new SolidColorBrush(Color.FromArgb(0x33, 0xF8, 0x71, 0x71));
                    TitleText.Text = _isDeep ? "深度检测失败" : "检测失败";
                    // Only the failure path recolours the title, and nothing resets it, which is
                    // fine because each window runs exactly one detection.
                    TitleText.Foreground = ErrorBrush;
                    ErrorCard.Visibility = Visibility.Visible;
                    ErrorDetail.Text = result.ErrorMessage ?? "未知错误";
                    StatusText.Text = _isDeep ? "深度检测失败" : "检测失败";
                }
            });
        }

        /// <summary>
        /// Maps a step number to its card, detail text and status glyph; numbers without a card of
        /// their own, such as 1 or 7, fall back to step 2's controls.
        /// </summary>
        private void UpdateStep(int step, string detail, bool? success)
        {
            var (card, detailText, statusText) = step switch
            {
                2 => (Step2Card, Step2Detail, Step2Status),
                3 => (Step3Card, Step3Detail, Step3Status),
                4 => (Step4Card, Step4Detail, Step4Status),
                5 => (Step5Card, Step5Detail, Step5Status),
                6 => (Step6Card, Step6Detail, Step6Status),
                _ => (Step2Card, Step2Detail, Step2Status)
            };

            // Full opacity marks the card as reached; later reports for the same step overwrite
            // its text and glyph.
            card.Opacity = 1;
            detailText.Text = detail;

            // A null success means the step is still running, true means passed, and false means
            // failed, which also colours the detail text red.
            if (success == null)
            {
                statusText.Text = "◐";
                statusText.Foreground = ActiveBrush;
            }
            else if (success.Value)
            {
                statusText.Text = "✓";
                statusText.Foreground = SuccessBrush;
            }
            else
            {
                statusText.Text = "✗";
                statusText.Foreground = ErrorBrush;
                detailText.Foreground = ErrorBrush;
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
