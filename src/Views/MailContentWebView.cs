/*
 * Sends links that begin with "http" to the system instead of loading them in the web view. The
 * Android subclass carries padding and scroll values, which it raises as events.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Views
{
    public class MailContentWebView : WebView
    {


        /// <summary>
        /// For a URL starting with "http", hands it to the OS and returns false so the web view
        /// stays put. If parsing or opening throws, or the URL has any other prefix, it returns
        /// true and the web view loads it. A null url throws.
        /// </summary>
        public static bool ShouldLoadUrl(string url)
        {
            if (url.StartsWith("http", StringComparison.Ordinal))
            {
                try
                {
                    var uri = new Uri(url);
                    Device.OpenUri(uri);
                    return false;
                }
                catch (Exception)
                {

                    return true;
                }


            }
            else
            {
                return true;
            }

        }




    }

    public class MailContentWebViewAndroid : MailContentWebView
    {
        public AttachementSelector AttachementSelector;



        public event VerticalScrollChangedDelegate OnVerticalScrollChangedEvent;

        public event PaddingChangedDelegate OnPaddingChangedDelegate;

        double _PaddingTop;
        public double PaddingTop
        {
            get => _PaddingTop;
            // Raises the padding event with top, right and left, in that order. Assigning
            // PaddingLeft or PaddingRight raises nothing until PaddingTop is set.
            set
            {
                _PaddingTop = value;
                OnPaddingChangedDelegate?.Invoke(value, PaddingRight, PaddingLeft);
            }
        }

        public double PaddingLeft = 15;
        public double PaddingRight = 15;

        public void OnVerticalScrollChanged(float dy)
        {
            OnVerticalScrollChangedEvent?.Invoke(dy);
        }
    }

}
