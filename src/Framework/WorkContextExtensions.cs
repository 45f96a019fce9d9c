/*
 * Helpers that read typed items, create named loggers and reach the bootstrap logger from a work
 * context.
 */
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Allevik.Framework.WebApp.Hosting;

namespace Allevik.Framework
{
    public static class WorkContextExtensions
    {
        public static T GetItemValue<T>(this IWorkContextCore workContext, string key)
        {
            return GetValue<T>(workContext.Items, key);
        }
        public static ILogger GetLogger(this IWorkContextCore workContext, string loggerName)
        {
            return workContext.ServiceProvider.GetService<ILoggerFactory>().CreateLogger(loggerName);
        }

        /// <summary>
        /// Ignores the work context and returns the global context's bootstrap logger.
        /// </summary>
        public static ILogger GetBootstrapLogger(this IWorkContextCore workContext)
        {
            return AllevikContexts.Context.BootstrapLogger;
        }
        /// <summary>
        /// Returns default(T) when the key is missing or the stored value is not a T. For example,
        /// a boxed int 5 read as long yields 0, and a missing key read as string yields null.
        /// </summary>
        static internal T GetValue<T>(this IDictionary<object, object> items, string key)
            => items.TryGetValue(key, out object result) && result is T ? (T)result : default;
    }
}
