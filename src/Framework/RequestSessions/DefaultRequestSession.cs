/*
 * Exposes details of the current HTTP request: client IP, path, user agent, scheme and host.
 * Forwarding headers take priority over the connection's own values. ClientIp, RequestPath and
 * UserAgent read the context captured when the instance is built and fall back to empty or null.
 * Scheme, Host and HostWithScheme go through Request, which rereads the accessor and throws when
 * no context exists.
 */
using System;
using Microsoft.AspNetCore.Http;
using Allevik.Framework.Extensions;
using Allevik.Framework.WebApp;

namespace Allevik.Framework.RequestSessions
{
    public class DefaultRequestSession : IRequestSession
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        /// <summary>
        /// Captured once in the constructor, so a scoped instance keeps the context of the request
        /// it was created in.
        /// </summary>
        private readonly HttpContext _httpContext;

        public DefaultRequestSession(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
            _httpContext = _httpContextAccessor.HttpContext;
        }

        public virtual string LogTransId => string.Empty;

        public virtual string ClientIp
        {
            get
            {
                // Lookup order is X-Real-IP as sent, then each name in _HeaderRemoteAddress, then
                // the socket's remote address mapped to IPv4.
                string GetIPAddressForHeader(HttpRequest request)
                {
                    string realIp = request.Headers["X-Real-IP"];
                    if (!string.IsNullOrEmpty(realIp))
                    {
                        return realIp;
                    }

                    foreach (var headerName in _HeaderRemoteAddress)
                    {
                        string headerValue = request.Headers[headerName];
                        if (!string.IsNullOrEmpty(headerValue))
                        {
                            // Forwarding lists are comma-separated with the client first, so for
                            // "a, b" only "a" is returned.
                            return headerValue.Split(',', StringSplitOptions.None)[0].Trim();
                        }
                    }

                    // With no remote address this call throws, and the catch below turns that into
                    // an empty result.
                    return request.HttpContext.Connection.RemoteIpAddress.MapToIPv4().ToString();
                }

                try
                {
                    if (_httpContext?.Request != null)
                    {
                        //移动app代理服务可能都会增加X-Real-IP 所以优先读取此参数
                        var ipAddress = GetIPAddressForHeader(_httpContext.Request);

                        if (!string.IsNullOrEmpty(ipAddress))
                        {
                            // Values longer than 20 characters are cut to their first 20, so a
                            // 39-character IPv6 string keeps only its leading 20 characters.
                            return ipAddress.Length <= 20 ? ipAddress : ipAddress.Substring(0, 20);
                        }
                    }
                }
                catch
                {
                    // ignored
                }

                return string.Empty;
            }
        }

        public virtual string RequestPath
        {
            get
            {
                var request = _httpContext?.Request;
                // PathBase comes first, so an app mounted at "/api" serving "/orders" reports
                // "/api/orders"; the result is null when there is no request.
                return request == null ? null : request.PathBase.Value + request.Path.Value;
            }
        }

        public virtual string UserAgent => _httpContext?.Request?.Headers["User-Agent"].ToString();

        public virtual bool IsHttps => Scheme.Equals("https", StringComparison.OrdinalIgnoreCase);
        public virtual string Scheme
        {
            get
            {
                // Proxy headers win: X-Forwarded-Proto, then X-Forwarded-Scheme, then the scheme
                // the server itself saw. IsHttps compares this result case-insensitively.
                var scheme = Request.GetHeaderValueAs<string?>("X-Forwarded-Proto");
                if (string.IsNullOrEmpty(scheme))
                {
                    scheme = Request.GetHeaderValueAs<string?>("X-Forwarded-Scheme");
                }
                if (scheme.IsNullOrEmpty())
                {
                    scheme = Request.Scheme;
                }
                return scheme;
            }
        }

        public virtual string Host
        {
            get
            {
                var host = Request.GetHeaderValueAs<string?>("X-Forwarded-Host");
                if (host.IsNullOrEmpty())
                {
                    host = Request.Host.ToString();
                }

                return host;
            }
        }


        public virtual string HostWithScheme
        {
            get 
            {
                return $"{Scheme}://{Host}";
            }
        }

        /// <summary>
        /// Unlike _httpContext, this reads the accessor on each access and throws
        /// InvalidOperationException instead of returning null.
        /// </summary>
        private HttpRequest Request
        {
            get
            {
                EnsureHaveHttpContext();
                return _httpContextAccessor.HttpContext!.Request;
            }
        }

        protected virtual void EnsureHaveHttpContext()
        {
            if (_httpContextAccessor.HttpContext == null)
            {
                throw new InvalidOperationException("HttpContext is null");
            }
        }

        private static readonly string[] _HeaderRemoteAddress =
        {
            "HTTP_X_FORWARDED_FOR",
            "X-Forwarded-For",
            "REMOTE_ADDR"
        };
    }
}
