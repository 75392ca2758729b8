using System;
using System.Net;
using System.Runtime.InteropServices;

namespace ObnoRen
{
    // Update bere proxy z WinHTTP a nastavuje ji jako výchozí proxy pro WebRequest.
    internal static class WinHttpProxy
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINHTTP_PROXY_INFO
        {
            public int dwAccessType;
            public IntPtr lpszProxy;
            public IntPtr lpszProxyBypass;
        }

        private const int WINHTTP_ACCESS_TYPE_NAMED_PROXY = 3;

        [DllImport("winhttp.dll", SetLastError = true)]
        private static extern bool WinHttpGetDefaultProxyConfiguration(ref WINHTTP_PROXY_INFO info);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalFree(IntPtr mem);

        // Převezme konfiguraci proxy z WinHTTP; vrací její zápis pro log nebo null, pokud proxy
        // není nastavená.
        public static string Apply()
        {
            var info = new WINHTTP_PROXY_INFO();
            if (!WinHttpGetDefaultProxyConfiguration(ref info))
                return null;
            try
            {
                // Only a named proxy is taken over; with any other access type DefaultWebProxy is
                // left unchanged.
                if (info.dwAccessType != WINHTTP_ACCESS_TYPE_NAMED_PROXY || info.lpszProxy == IntPtr.Zero)
                    return null;

                var address = PickAddress(Marshal.PtrToStringUni(info.lpszProxy));
                if (string.IsNullOrEmpty(address))
                    return null;

                var bypass = info.lpszProxyBypass == IntPtr.Zero ? "" : Marshal.PtrToStringUni(info.lpszProxyBypass);
                // A bare "host:port" gets an http scheme so WebProxy can parse it as a URI.
                var proxy = new WebProxy(address.Contains("://") ? address : "http://" + address);
                var patterns = new System.Collections.Generic.List<string>();
                // Entries are separated by semicolons or spaces; "<local>" only sets
                // BypassProxyOnLocal and never becomes a pattern. WebProxy matches the patterns
                // against "scheme://host[:port]", so both are optional around the entry.
                foreach (var token in bypass.Split(new[] { ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (string.Equals(token, "<local>", StringComparison.OrdinalIgnoreCase))
                        proxy.BypassProxyOnLocal = true;
                    else
                        patterns.Add("^(?:.*://)?" + System.Text.RegularExpressions.Regex.Escape(token).Replace("\\*", ".*") + "(?::\\d+)?$");
                }
                proxy.BypassList = patterns.ToArray();

                // Proxy se bere z DefaultWebProxy při každém vytvoření WebRequestu.
                WebRequest.DefaultWebProxy = proxy;
                return address + (bypass.Length > 0 ? " (bez proxy: " + bypass + ")" : "");
            }
            finally
            {
                // WinHTTP allocates both strings and the caller releases them with GlobalFree;
                // this block runs on every return path after a successful call, including the null
                // returns.
                if (info.lpszProxy != IntPtr.Zero) GlobalFree(info.lpszProxy);
                if (info.lpszProxyBypass != IntPtr.Zero) GlobalFree(info.lpszProxyBypass);
            }
        }

        // Formát může být prostý „host:port“ i „protokol=host:port;…“ — přednost má https=,
        // jinak se bere http=; ostatní protokoly (např. socks=) se ignorují.
        private static string PickAddress(string value)
        {
            if (string.IsNullOrEmpty(value) || value.IndexOf('=') < 0)
                return value == null ? null : value.Split(';')[0].Trim();
            string http = null;
            foreach (var part in value.Split(new[] { ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = part.Split(new[] { '=' }, 2);
                if (kv.Length != 2) continue;
                // https wins as soon as it appears, even after an http entry.
                if (string.Equals(kv[0], "https", StringComparison.OrdinalIgnoreCase)) return kv[1].Trim();
                if (string.Equals(kv[0], "http", StringComparison.OrdinalIgnoreCase)) http = kv[1].Trim();
            }
            // Null when neither https nor http is present, so Apply returns null.
            return http;
        }
    }
}
