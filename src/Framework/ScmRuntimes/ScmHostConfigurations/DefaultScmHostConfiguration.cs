/*
 * Supplies host settings from configuration. MaxRequestBodySize reads
 * AllevikServer:MaxRequestBodySize on every access, with no caching, and yields null when the key
 * is absent.
 */
using Allevik.Framework.Core.StandardLib.ScmRuntimes;
using Microsoft.Extensions.Configuration;

namespace Allevik.Framework.ScmRuntimes.ScmHostConfigurations
{
    public class DefaultScmHostConfiguration : IScmHostConfiguration
    {
        private readonly IConfiguration _configuration;
        public virtual string PublicHost { get; }

        public virtual string InternalHost { get; }

        public DefaultScmHostConfiguration(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public long? MaxRequestBodySize => _configuration.GetValue<long?>("AllevikServer:MaxRequestBodySize");
    }
}
