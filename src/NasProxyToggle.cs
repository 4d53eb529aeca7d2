/*
 * Toggles the current user's proxy between the NAS proxy and a direct connection in one run. Main
 * reads the Internet Settings key and treats the proxy as on only when ProxyEnable is nonzero and
 * ProxyServer equals Proxy. If it is on, Main clears the flag; if not, it enables the proxy only
 * after NasIsReachable succeeds. Each registry change is followed by RefreshInternetSettings, and
 * every outcome ends in a message box.
 */
using System;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// One-click toggle for the NAS proxy.
// Usage:
//   - Double-click when the proxy is off: enables it when the NAS proxy is reachable.
//   - Double-click when it is on: restores direct Internet access.
internal static class NasProxyToggle
{
    private static readonly string Host = Environment.GetEnvironmentVariable("NAS_PROXY_HOST") ?? "192.168.1.87";
    private const int Port = 7890;
    private static readonly string Proxy = Host + ":" + Port;
    private const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(IntPtr handle, int option, IntPtr buffer, int length);

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();

        try
        {
            using (RegistryKey settings = Registry.CurrentUser.OpenSubKey(InternetSettings, true))
            {
                if (settings == null)
                {
                    throw new InvalidOperationException("无法打开当前用户的代理设置。");
                }

                // If a different proxy is enabled, this is false, so the run overwrites that proxy
                // with the NAS proxy instead of turning it off.
                bool isEnabled = Convert.ToInt32(settings.GetValue("ProxyEnable", 0)) != 0
                    && string.Equals(Convert.ToString(settings.GetValue("ProxyServer", "")), Proxy, StringComparison.OrdinalIgnoreCase);

                if (isEnabled)
                {
                    // Only the flag is cleared and ProxyServer is kept, so the next run re-enables
                    // the proxy after the probe.
                    settings.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                    RefreshInternetSettings();
                    MessageBox.Show("已关闭 NAS 代理。当前用户恢复为直接连接。", "NAS 代理已关闭", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                if (!NasIsReachable())
                {
                    MessageBox.Show(
                        "无法连接 NAS 代理 " + Proxy + "。请先确认电脑已连接家中网络、NAS 已开机，再双击重试。\n\n原有 Windows 代理设置未更改。",
                        "NAS 代理不可用",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                settings.SetValue("ProxyServer", Proxy, RegistryValueKind.String);
                settings.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
                // Passing false means a missing AutoConfigURL value raises no exception.
                settings.DeleteValue("AutoConfigURL", false);
                RefreshInternetSettings();
                MessageBox.Show(
                    "已启用 NAS 代理：" + Proxy + "。\n\n首次访问网站时，如果浏览器询问代理账号和密码，请输入 NAS 代理的认证信息。再次双击本程序即可关闭。",
                    "NAS 代理已开启",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }
        catch (Exception error)
        {
            // Writes made before a failure are not undone.
            MessageBox.Show("切换失败：" + error.Message, "NAS 代理", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private static bool NasIsReachable()
    {
        using (TcpClient client = new TcpClient())
        {
            IAsyncResult result = client.BeginConnect(Host, Port, null, null);
            try
            {
                // Returns false when the connect does not finish within 2000 ms, or when it
                // finishes without a connection.
                return result.AsyncWaitHandle.WaitOne(2000) && client.Connected;
            }
            finally
            {
                result.AsyncWaitHandle.Close();
            }
        }
    }

    private static void RefreshInternetSettings()
    {
        const int optionSettingsChanged = 39;
        const int optionRefresh = 37;
        // Both return values are ignored, so a failed notification goes unreported.
        InternetSetOption(IntPtr.Zero, optionSettingsChanged, IntPtr.Zero, 0);
        InternetSetOption(IntPtr.Zero, optionRefresh, IntPtr.Zero, 0);
    }
}
