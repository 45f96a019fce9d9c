/*
 * Groups the Scm host configuration and server environment into one runtime object that is exposed
 * through IScmRuntime.
 */
namespace Allevik.Framework.Core.StandardLib.ScmRuntimes
{
    public class DefaultScmRuntime : IScmRuntime
    {
        public IScmHostConfiguration HostConfiguration { get; }
        public IScmServerEnvironment ServerEnvironment { get; }

        /// <summary>
        /// The container supplies both arguments from the singletons registered alongside this
        /// type.
        /// </summary>
        public DefaultScmRuntime(IScmHostConfiguration scmHostConfiguration, IScmServerEnvironment scmServerEnvironment)
        {
            HostConfiguration = scmHostConfiguration;
            ServerEnvironment = scmServerEnvironment;
        }
    }
}
