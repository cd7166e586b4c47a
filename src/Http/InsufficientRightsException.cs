using System;

namespace QuabeRia.Apps.Common.Http
{
    /// <summary>
    /// The server refused a native sync call (HTTP 403): the user lacks the rights for it.
    /// </summary>
    public class InsufficientRightsException : Exception
    {
        public InsufficientRightsException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
