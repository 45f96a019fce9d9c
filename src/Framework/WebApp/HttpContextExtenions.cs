/*
 * Reads a named request Items entry as type T, or returns default when it is absent.
 */
using System;
using Microsoft.AspNetCore.Http;

namespace Allevik.Framework.WebApp
{
    public static class HttpContextExtenions
    {

        public static T GetContextItemValueAs<T>(this HttpContext httpContext, string itemName)
        {
            object value = null;
            // A null context or Items gives null, not true, so the method returns default.
            if (httpContext?.Items?.TryGetValue(itemName, out value) == true && value != null)
            {
                if (value is T instance)
                    return instance;
                else
                    return (T)Convert.ChangeType(value, typeof(T));
            }
            return default;
        }
    }
}
