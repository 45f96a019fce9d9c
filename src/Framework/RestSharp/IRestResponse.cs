/*
 * Exposes a response's body text, its HttpResponseMessage, a nullable status code and an error
 * message.
 */
using System.Net;
using System.Net.Http;

namespace Allevik.Framework.RestSharp;

public interface IRestResponse
{
    string Content { get; }

    HttpResponseMessage HttpResponseMessage { get; }

    HttpStatusCode? StatusCode { get; }

    string ErrorMessage { get; }
}
