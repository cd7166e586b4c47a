/*
 * Re-sends a request up to three times while the server answers with a 5xx status, waiting e^1
 * (about 2.7 s) and then e^2 (about 7.4 s) between attempts.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace QuabeRia.Apps.Common.Utils
{
	public class RetryHttpHandler : DelegatingHandler
	{
		private const int MaxRetries = 3;

		public RetryHttpHandler(HttpMessageHandler innerHandler)
			: base(innerHandler)
		{
		}

		protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		{
			HttpResponseMessage response = null;

			for (int i = 0; i < MaxRetries; i++)
			{
				if (i > 0)
				{
					// The failed response is disposed before the retry; after the third attempt
					// the last 5xx response is returned, not thrown.
					response.Dispose();
					await Task.Delay(TimeSpan.FromSeconds(Math.Exp(i)));
				}

				response = await base.SendAsync(request, cancellationToken);

				if (response.StatusCode < System.Net.HttpStatusCode.InternalServerError)
				{
					return response;
				}
			}

			return response;
		}
	}
}
