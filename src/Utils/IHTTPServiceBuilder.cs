/*
 * Builds an HttpClient and an IWebProxy.
 */
using System.Net;
using System.Net.Http;

namespace QuabeRia.Apps.Common.Utils
{
    public interface IHTTPServiceBuilder
    {
        HttpClient Build();
        IWebProxy BuildWebProxy();
    }
}
