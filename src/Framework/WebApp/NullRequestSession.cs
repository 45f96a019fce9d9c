/*
 * Provides one shared IRequestSession whose string members are all empty and whose IsHttps is
 * false.
 */
using Microsoft.AspNetCore.Http.Features;

namespace Allevik.Framework.WebApp
{
    public class NullRequestSession :IRequestSession
    {
        
        public static NullRequestSession Instance { get; }

        /// <summary>
        /// The static constructor creates the single instance once, before the type is first used.
        /// </summary>
        static NullRequestSession()
        {
            Instance = new NullRequestSession();
        }

        public string LogTransId => string.Empty;

        public string ClientIp => string.Empty;

        public string RequestPath => string.Empty;

        public string UserAgent =>string.Empty;

        public bool IsHttps =>false;

        public string Scheme =>string.Empty;

        public string Host =>string.Empty;

        public string HostWithScheme => string.Empty;
    }
}
