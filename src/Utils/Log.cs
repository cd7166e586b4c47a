/*
 * Static logging front end that sends errors both to the error reporting service and to a log
 * service taken from the shared DI container. Exception errors first pass a filter that drops
 * null, cancelled tasks, HTTP requests whose inner WebException is a connect failure, and
 * unauthorized responses; string errors always go through. The debug methods do nothing, and
 * console lines go through the current app's platform service.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Http;
using QuabeRia.Apps.Common.PlatformServices;
using QuabeRia.Apps.Common.Services.Reporting;
using ILogService = QuabeRia.Apps.Common.PlatformServices.ILogService;

namespace QuabeRia.Apps.Common.Utils
{
	public class Log
	{
		/// <summary>
		/// Resolved on first use, so the container must be set up before the first Error call.
		/// </summary>
		static readonly Lazy<ILogService> LogService = new Lazy<ILogService>(() => DI.DIContainer.Shared.Resolve<ILogService>());
		

		static bool IsEWSNetworkError(Exception exception) => false;

		static bool IsRegularConnectivityError(Exception exception)
		{
			if (exception is HttpRequestException)
			{
				var webException = exception.InnerException as WebException;
				if (webException != null)
				{
					return webException.Status == WebExceptionStatus.ConnectFailure;
				}
			}
			if (exception is HttpUnauthorizedException)
			{
				return true;
			}
			return false;
		}

		public static void Error(Exception ex, bool isCrash = false)
		{
			// NOTE: These are common errors that are ignored for reporting.
			if (ex == null || ex is TaskCanceledException || IsEWSNetworkError(ex) || IsRegularConnectivityError(ex))
				return;

			if (isCrash)
			{
				ErrorReportService.TrackCrash(ex);
			}
			else
			{
				ErrorReportService.TrackError(ex);
			}
			
			LogService.Value.Error(ex, isCrash);
		}
		
		public static void Error(string error)
		{
			ErrorReportService.TrackError(error);
			LogService.Value.Error(error);
		}

		public static void WriteLine(string error)
		{
			App.CurrentApp.UtilsPlatformService.ConsoleWriteLine(error);
		}

		public static void D(string tag, string message)
		{
		}
		
		public static void D(string tag, string format, params object[] args)
		{
		}
	}
}
