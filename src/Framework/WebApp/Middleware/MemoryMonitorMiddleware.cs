/*
 * Answers each request that reaches it with an indented JSON snapshot of memory and runtime state,
 * without calling the next middleware. When RequireAuthorization is set, the query key must first
 * equal AuthorizationKey, or a 401 text reply ends the request. InvokeAsync builds the snapshot
 * from private collectors, each returning an anonymous object or a dictionary. The container
 * checks read Linux files under /proc and /sys afresh on every request and swallow read errors, so
 * the endpoint still responds on other hosts.
 */
using Microsoft.AspNetCore.Http;
using System.Diagnostics;
using System.Runtime;
using System.Text.Json;

namespace Allevik.Framework.WebApp.Middleware
{
    public class MemoryMonitorMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly MemoryMonitorOptions _options;

        public MemoryMonitorMiddleware(RequestDelegate next, MemoryMonitorOptions options)
        {
            _next = next;
            // A null options argument falls back to the defaults, so _options is never null after
            // construction.
            _options = options ?? new MemoryMonitorOptions();
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // Check for authorization if required
            if (_options.RequireAuthorization)
            {
                // StringValues converts to one string, so repeated parameters such as ?key=a&key=b
                // arrive joined as a,b and fail the comparison. The comparison is exact and
                // case-sensitive.
                string authKey = context.Request.Query["key"];
                if (string.IsNullOrEmpty(authKey) || authKey != _options.AuthorizationKey)
                {
                    // The request stops here, before any statistics are gathered.
                    context.Response.StatusCode = 401; // Unauthorized
                    await context.Response.WriteAsync("Unauthorized");
                    return;
                }
            }

            // Get memory statistics
            var memoryStats = new
            {
                // Raw .NET memory stats
                TotalMemoryBytes = GC.GetTotalMemory(false),
                TotalMemoryMB = Math.Round(GC.GetTotalMemory(false) / 1024.0 / 1024.0, 2),

                // Detailed GC memory info
                GCMemoryInfo = GetGCMemoryInfo(),

                // Process-level memory
                ProcessMemoryInfo = GetProcessMemoryInfo(),

                // Container/Pod limits (if running in container)
                ContainerInfo = GetContainerInfo(),

                // Target framework details
                TargetFrameworkInfo = GetTargetFrameworkInfo(),

                // Environment variables relevant to memory
                RelevantEnvironmentVariables = GetRelevantEnvironmentVariables(),

                // Timestamp
                Timestamp = DateTime.UtcNow
            };

            // Return JSON response
            context.Response.ContentType = "application/json";
            // The collectors return object, and System.Text.Json serializes object-typed members
            // by their runtime type, so every nested anonymous object and dictionary is written in
            // full. MB figures divide bytes by 1024 twice and round to two places: 157286400 bytes
            // gives 150.
            await context.Response.WriteAsync(JsonSerializer.Serialize(memoryStats, new JsonSerializerOptions
            {
                WriteIndented = true
            }));
        }

        private object GetGCMemoryInfo()
        {
            // These figures describe the most recent garbage collection, while the CollectionCount
            // values are totals since the process started.
            var memoryInfo = GC.GetGCMemoryInfo();

            return new
            {
                // Total available memory according to GC
                TotalAvailableMemoryBytes = memoryInfo.TotalAvailableMemoryBytes,
                TotalAvailableMemoryMB = Math.Round(memoryInfo.TotalAvailableMemoryBytes / 1024.0 / 1024.0, 2),

                // High memory load threshold
                HighMemoryLoadThresholdBytes = memoryInfo.HighMemoryLoadThresholdBytes,
                HighMemoryLoadThresholdMB = Math.Round(memoryInfo.HighMemoryLoadThresholdBytes / 1024.0 / 1024.0, 2),

                // Current memory load
                MemoryLoadBytes = memoryInfo.MemoryLoadBytes,
                MemoryLoadMB = Math.Round(memoryInfo.MemoryLoadBytes / 1024.0 / 1024.0, 2),

                // Heap info
                HeapSizeBytes = memoryInfo.HeapSizeBytes,
                HeapSizeMB = Math.Round(memoryInfo.HeapSizeBytes / 1024.0 / 1024.0, 2),

                // Fragmentation
                FragmentedBytes = memoryInfo.FragmentedBytes,
                FragmentedMB = Math.Round(memoryInfo.FragmentedBytes / 1024.0 / 1024.0, 2),

                // GC collections by generation
                GCGenerationCollections = new
                {
                    Gen0 = GC.CollectionCount(0),
                    Gen1 = GC.CollectionCount(1),
                    Gen2 = GC.CollectionCount(2)
                }
            };
        }

        private object GetProcessMemoryInfo()
        {
            // The using disposes the Process when the method returns. Every value is copied into
            // the anonymous object before that, so nothing is read after disposal.
            using var process = Process.GetCurrentProcess();

            return new
            {
                // Working set (physical memory used by process)
                WorkingSetBytes = process.WorkingSet64,
                WorkingSetMB = Math.Round(process.WorkingSet64 / 1024.0 / 1024.0, 2),

                // Private bytes (memory committed for this process)
                PrivateMemoryBytes = process.PrivateMemorySize64,
                PrivateMemoryMB = Math.Round(process.PrivateMemorySize64 / 1024.0 / 1024.0, 2),

                // Virtual memory size
                VirtualMemoryBytes = process.VirtualMemorySize64,
                VirtualMemoryMB = Math.Round(process.VirtualMemorySize64 / 1024.0 / 1024.0, 2),

                // Start time
                StartTime = process.StartTime,

                // Total processor time
                TotalProcessorTime = process.TotalProcessorTime,

                // Number of threads
                ThreadCount = process.Threads.Count
            };
        }

        private object GetTargetFrameworkInfo()
        {
            // Get runtime information
            var runtimeInfo = new Dictionary<string, object>
            {
                ["FrameworkDescription"] = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
                ["OSDescription"] = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                ["OSArchitecture"] = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture,
                ["ProcessArchitecture"] = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture
            };

            // Try to get runtime identifier (RID)
            try
            {
                // The property is looked up by reflection. On a runtime without RuntimeIdentifier
                // the lookup returns null and the key is left out, and any exception also just
                // leaves it out.
                var ridProperty = typeof(System.Runtime.InteropServices.RuntimeInformation).GetProperty("RuntimeIdentifier");
                if (ridProperty != null)
                {
                    var rid = ridProperty.GetValue(null);
                    if (rid != null)
                    {
                        runtimeInfo.Add("RuntimeIdentifier", rid.ToString());
                    }
                }
            }
            catch
            {
                // Ignore if we can't get RID
            }

            // Get .NET version from the runtime
            runtimeInfo.Add("Version", Environment.Version.ToString());

            // OSArchitecture and ProcessArchitecture are enums stored as objects. With these
            // serializer options they are written as numbers, not names.
            return runtimeInfo;
        }

        private object GetContainerInfo()
        {
            return new
            {
                // Check if running in Docker/Kubernetes
                IsRunningInContainer = IsRunningInContainer(),

                // Try to get container memory limit
                ContainerMemoryLimit = GetContainerMemoryLimit(),

                // Docker container ID if available
                DockerContainerId = GetDockerContainerId(),

                // Kubernetes pod info if available
                KubernetesInfo = GetKubernetesInfo()
            };
        }

        /// <summary>
        /// Returns true at the first positive sign, checked in this order: a /.dockerenv file, then
        /// a /docker/ or /kubepods/ entry in the cgroup file of process 1, then a non-empty
        /// KUBERNETES_SERVICE_HOST or DOTNET_RUNNING_IN_CONTAINER variable. An unreadable cgroup
        /// file skips only that one check.
        /// </summary>
        private bool IsRunningInContainer()
        {
            // Check common indicators of container environment
            if (File.Exists("/.dockerenv")) return true;

            // Check if we're in a Kubernetes pod
            try
            {
                var cgroup = File.ReadAllText("/proc/1/cgroup");
                if (cgroup.Contains("/docker/") || cgroup.Contains("/kubepods/"))
                {
                    return true;
                }
            }
            catch
            {
                // Continue with other checks
            }

            // Check if running in Kubernetes by looking for environment variables
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("KUBERNETES_SERVICE_HOST")))
            {
                return true;
            }

            // Check for other container runtime indicators
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER")))
            {
                return true;
            }

            return false;
        }

        private object GetContainerMemoryLimit()
        {
            // The cgroup v1 file is tried before the v2 file, and the first one that parses as a
            // whole number wins. Text that does not parse, such as the v2 value max for no limit,
            // falls through to the string Unknown. So this member is either an object with Bytes
            // and MB or a plain string.
            try
            {
                // For cgroups v1
                if (File.Exists("/sys/fs/cgroup/memory/memory.limit_in_bytes"))
                {
                    string limitStr = File.ReadAllText("/sys/fs/cgroup/memory/memory.limit_in_bytes").Trim();
                    if (long.TryParse(limitStr, out long limit))
                    {
                        return new
                        {
                            Bytes = limit,
                            MB = Math.Round(limit / 1024.0 / 1024.0, 2)
                        };
                    }
                }

                // For cgroups v2
                if (File.Exists("/sys/fs/cgroup/memory.max"))
                {
                    string limitStr = File.ReadAllText("/sys/fs/cgroup/memory.max").Trim();
                    if (long.TryParse(limitStr, out long limit))
                    {
                        return new
                        {
                            Bytes = limit,
                            MB = Math.Round(limit / 1024.0 / 1024.0, 2)
                        };
                    }
                }
            }
            catch
            {
                // Ignore errors
            }

            return "Unknown";
        }

        private string GetDockerContainerId()
        {
            try
            {
                // Look for docker container ID in cgroup info
                if (File.Exists("/proc/self/cgroup"))
                {
                    string cgroup = File.ReadAllText("/proc/self/cgroup");
                    // Takes the first run of 64 lowercase hex characters anywhere in this
                    // process's cgroup file. With no match or no file, the result is Unknown.
                    var match = System.Text.RegularExpressions.Regex.Match(cgroup, "[0-9a-f]{64}");
                    if (match.Success)
                    {
                        return match.Value;
                    }
                }
            }
            catch
            {
                // Ignore errors
            }

            return "Unknown";
        }

        private object GetKubernetesInfo()
        {
            var kubeInfo = new Dictionary<string, string>();

            // Collect K8s info from environment variables
            var k8sEnvVars = new[]
            {
                "KUBERNETES_SERVICE_HOST",
                "KUBERNETES_SERVICE_PORT",
                "POD_NAME",
                "POD_NAMESPACE",
                "POD_IP",
                "NODE_NAME"
            };

            // Only variables with a non-empty value are included, so with none set this serializes
            // as an empty object.
            foreach (var envVar in k8sEnvVars)
            {
                var value = Environment.GetEnvironmentVariable(envVar);
                if (!string.IsNullOrEmpty(value))
                {
                    kubeInfo[envVar] = value;
                }
            }

            return kubeInfo;
        }

        private object GetRelevantEnvironmentVariables()
        {
            var envVars = new Dictionary<string, string>();

            var memoryRelatedEnvVars = new[]
            {
                "DOTNET_GCHeapHardLimit",
                "DOTNET_GCHeapHardLimitPercent",
                "DOTNET_GCHighMemPercent",
                "DOTNET_GCLargeObjectHeapCompactionMode",
                "DOTNET_GCConserveMemory",
                "DOTNET_gcServer",
                "DOTNET_gcConcurrent",
                "DOTNET_RUNNING_IN_CONTAINER",
                "ASPNETCORE_ENVIRONMENT"
            };

            // Unset or empty variables are left out, as in the Kubernetes list, so only settings
            // actually present appear in the output.
            foreach (var envVar in memoryRelatedEnvVars)
            {
                var value = Environment.GetEnvironmentVariable(envVar);
                if (!string.IsNullOrEmpty(value))
                {
                    envVars[envVar] = value;
                }
            }

            return envVars;
        }
    }
}
