/*
 * Extension that turns on GZip-only response decompression for an HttpClientHandler, but only when
 * the handler reports support for it.
 */
using System.Net;
using System.Net.Http;

namespace QuabeRia.Apps.Common.Utils
{
	public static class HttpHandlerExtension
	{
		public static void InitDecompression(this HttpClientHandler handler)
		{
			if (handler.SupportsAutomaticDecompression)
			{
				handler.AutomaticDecompression = DecompressionMethods.GZip;
			}
		}
	}
}
