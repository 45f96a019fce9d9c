/*
 * These are the runtime facts the framework reads about itself: host addresses and the
 * request-size limit from configuration, and the process, machine, container and build details of
 * the server it runs on.
 */
using System.Diagnostics;
using System.Reflection;

namespace Allevik.Framework.Core.StandardLib.ScmRuntimes;

public interface IScmRuntime
{
    IScmHostConfiguration HostConfiguration { get; }

    IScmServerEnvironment ServerEnvironment { get; }
}

public interface IScmHostConfiguration
{
    string PublicHost { get; }

    string InternalHost { get; }

    /// <summary>
    /// AllevikServer:MaxRequestBodySize, in megabytes.
    /// </summary>
    long? MaxRequestBodySize { get; }
}

public interface IScmServerEnvironment
{
    string WorkPath { get; }

    int ProcessId { get; }

    string ProcessInfo { get; }

    /// <summary>
    /// ServiceName and EnvironmentInfo are the only settable members, so code can assign them after
    /// the environment object exists.
    /// </summary>
    string ServiceName { get; set; }

    string ComputerName { get; }

    string ComputerAddress { get; }

    string HostName { get; }

    string HostIp { get; }

    string EnvironmentInfo { get; set; }

    string GetAppNamespace(Process process);

    string GetIISAppPoolName(int pID);

    bool IsRunningInContainer();

    bool IsRunningInK8s();

    string GetVersionString();

    /// <summary>
    /// The assembly parameter is optional, so a caller can omit it.
    /// </summary>
    bool IsDebug(Assembly assembly = null);
}
