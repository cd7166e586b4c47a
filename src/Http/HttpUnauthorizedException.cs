/*
 * Exception for unauthorized HTTP responses that passes the status code, the reason and optionally
 * the response content and request text on to RequestFailedException.
 */
using System;

namespace QuabeRia.Apps.Common.Http
{
    public class HttpUnauthorizedException : RequestFailedException
    {
        public HttpUnauthorizedException(int code, string reason) : this(code, reason, null, null)
        {

        }

        public HttpUnauthorizedException(int code, string reason, string content, String requestMessage) : base(code, reason, content, requestMessage)
        {
        }

        public override string ToString()
        {
            // A null content or request message is concatenated as empty text, so the two-argument
            // constructor still gives a readable string.
            return "HttpUnauthorizedException " + this.code + " " + this.reason + " " + this.RequestMessage + " " + this.Content + " " + base.ToString();
        }

    }
}
