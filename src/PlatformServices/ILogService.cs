/*
 * A logging contract with exception, plain error and tagged debug overloads.
 */
using System;

namespace QuabeRia.Apps.Common.PlatformServices
{
    public interface ILogService
    {
        /// <summary>
        /// isCrash defaults to false, so plain calls log a non-crash error.
        /// </summary>
        void Error(Exception ex, bool isCrash = false);

        void Error(string error);

        void Debug(string tag, string message);

        void Debug(string tag, string format, params object[] args);
    }
}
