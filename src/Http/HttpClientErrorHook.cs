/*
 * Static hook that passes each unsuccessful HTTP response's endpoint and status code to the
 * handlers attached to the shared OnHandleError event; if none are attached, the call does
 * nothing.
 */
using System;
using System.Net;
using static QuabeRia.Apps.Common.Http.HookErrorHandler;

namespace QuabeRia.Apps.Common.Http
{
	public class HttpClientErrorHook
	{
		private HttpClientErrorHook()
		{
		}

        #region Events
        public static event HookErrorHandler OnHandleError;
		#endregion

		#region Public Methods

		public static void OnReceiveUnsucessfulCode(Uri endpoint, HttpStatusCode statusCode)
		{
			OnHandleError?.Invoke(endpoint, statusCode);
		}

		#endregion

	}
}
