/*
 * Gathers facts about the running process and host in the constructor (machine name, address,
 * process id, work path and service name) and exposes them through properties and a few
 * environment checks. The backing fields are static, so every instance shares them. Each new
 * instance overwrites all of them except the address, which is resolved by DNS only while still
 * empty.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Allevik.Framework.Core.StandardLib.ScmRuntimes;

namespace Allevik.Framework.ScmRuntimes.ServerEnvironments
{
    public class DefaultScmServerEnvironment : IScmServerEnvironment
    {
        private static string _computerName = null;
        private static string _computerAddress = null;
        private static string _processInfo = null;
        private static string _workPath = null;
        private static int _pid = 0;

        public DefaultScmServerEnvironment()
        {
            Process currentProcess = Process.GetCurrentProcess();
            ServiceName = GetAppNamespace(currentProcess);
            _computerName = Environment.MachineName;
            _workPath = AppDomain.CurrentDomain.BaseDirectory;
            _pid = currentProcess.Id;
            // Process id and name joined by a dash, for example 1234-dotnet.
            _processInfo = string.Format("{0}-{1}", _pid, currentProcess.ProcessName);


            try
            {
                // The address is looked up only once per process; later instances reuse the stored
                // value.
                if (string.IsNullOrEmpty(_computerAddress))
                {
                    foreach (IPAddress ipa in Dns.GetHostAddresses(Dns.GetHostName()))
                    {
                        if (ipa.AddressFamily == AddressFamily.InterNetwork)
                        {
                            _computerAddress = ipa.ToString();
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                _computerAddress = "0.0.0.0";
            }

            // For machine M with address A this reads "c:M i:A".
            EnvironmentInfo = "c:" + _computerName + " i:" + _computerAddress;
        }

        /// <summary>
        /// WORK_PATH
        /// </summary>
        public string WorkPath => _workPath;

        /// <summary>
        /// 进程ID,程序进程内固定
        /// </summary>
        public int ProcessId => _pid;

        /// <summary>
        /// 应用进程描述,全局唯一
        /// </summary>
        public string ProcessInfo => _processInfo;

        /// <summary>
        /// 应用服务，或IIS APP网站名称
        /// </summary>
        public string ServiceName { get; set; }

        /// <summary>
        /// 当前主机名
        /// </summary>
        public string ComputerName => _computerName;

        /// <summary>
        /// 当前主机IP地址
        /// </summary>
        public string ComputerAddress => _computerAddress;


        public string HostName => _computerName;

        public string HostIp => _computerAddress;

        /// <summary>
        /// 环境信息
        /// </summary>
        public string EnvironmentInfo { get; set; }

        /// <summary>
        /// Prefers the value from GetIISAppPoolName and falls back to the process name only when
        /// that value is empty.
        /// </summary>
        public string GetAppNamespace(Process process)
        {
            string iisAppPool = GetIISAppPoolName(process.Id);

            if (!string.IsNullOrEmpty(iisAppPool))
            {
                return iisAppPool;
            }

            return process.ProcessName;
        }

        public string GetIISAppPoolName(int pID)
        {
            return AppDomain.CurrentDomain.FriendlyName;
        }

        public bool IsRunningInContainer()
        {
            bool value;
            // Missing or non-boolean values parse as false, and "true" in any letter case counts.
            return bool.TryParse(Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER"), out value) && value;
        }


        public bool IsRunningInK8s()
        {
            return Environment.GetEnvironmentVariable("KUBERNETES_SERVICE_HOST").IsNotNullOrEmpty();
        }

        public string GetVersionString()
        {
            // Returns the trimmed contents of version.txt in the application base directory, or
            // null when the file is absent.
            string versionPath = Path.Combine(AppContext.BaseDirectory, "version.txt");

            if (File.Exists(versionPath))
            {
                return File.ReadAllText(versionPath).Trim();
            }

            return null;
        }

        public bool IsDebug(Assembly assembly = null)
        {
            // True only when the assembly's DebuggableAttribute enables JIT tracking; with no
            // assembly available, the comparison with true makes the result false.
            return (assembly ?? Assembly.GetEntryAssembly())?.GetCustomAttributes(false)
                .OfType<System.Diagnostics.DebuggableAttribute>()?
                .Any(attribute => attribute.IsJITTrackingEnabled) == true;
        }
    }
}
