/*
 * Delegate taking an endpoint URI and an HTTP status code, returning nothing.
 */
using System;
using System.Net;
using System.Net.Http;

namespace QuabeRia.Apps.Common.Http
{
    public delegate void HookErrorHandler(Uri endpoint, HttpStatusCode statusCode);
}
