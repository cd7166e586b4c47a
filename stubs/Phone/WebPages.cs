// Stand-in for the platform web view loading a local page (the mail body file): shows the file's
// text and images. On Android the mail web view's renderer asks AttachementSelector for each
// "cid:" image, as its request interceptor does, and shows the path it returns.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using QuabeRia.Apps.Common.Views;
using Xamarin.Forms;

namespace QuabeRia.Phone
{
    public static class WebPages
    {
        private static readonly ConditionalWeakTable<WebView, Dictionary<string, string>> _resolved = new ConditionalWeakTable<WebView, Dictionary<string, string>>();

        /// <summary>The page's text, or null when the source is not a local file.</summary>
        public static string Text(WebView web)
        {
            if (!(web.Source is UrlWebViewSource url) || string.IsNullOrEmpty(url.Url) || !File.Exists(url.Url))
                return null;
            string html = File.ReadAllText(url.Url);
            if (web is MailContentWebViewAndroid android && android.AttachementSelector != null)
            {
                var resolved = _resolved.GetOrCreateValue(web);
                html = Regex.Replace(html, "cid:[^\"']*", m =>
                {
                    if (!resolved.ContainsKey(m.Value))
                    {
                        resolved[m.Value] = null;
                        Request(android, resolved, m.Value);
                    }
                    return resolved[m.Value] ?? m.Value;
                });
            }
            return url.Url + " | " + Screen.WebText(new HtmlWebViewSource { Html = html });
        }

        private static async void Request(MailContentWebViewAndroid web, Dictionary<string, string> resolved, string cid)
        {
            resolved[cid] = await web.AttachementSelector(cid);
        }
    }
}
