namespace Allevik.Framework.WebApp.Middleware
{
    /// <summary>
    /// By default no key is required. AuthorizationKey is checked only when RequireAuthorization is
    /// true.
    /// </summary>
    public class MemoryMonitorOptions
    {
        /// <summary>
        /// Whether this endpoint requires authorization
        /// </summary>
        public bool RequireAuthorization { get; set; } = false;

        /// <summary>
        /// Authorization key required to access endpoint (as ?key=value)
        /// </summary>
        public string AuthorizationKey { get; set; } = "admin";

        /// <summary>
        /// URL path to trigger the memory monitor
        /// </summary>
        public string Path { get; set; } = "/api/system/memory";
    }
}
