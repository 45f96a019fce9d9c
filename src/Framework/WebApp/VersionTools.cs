/*
 * Reads version.txt from the application's base directory, returning its full text, or null when
 * the file is absent.
 */
using System;
using System.IO;

namespace Allevik.Framework.WebApp
{
    public class VersionTools
    {

        public static string? GetVersionString()
        {
            string filePath = Path.Combine(AppContext.BaseDirectory, "version.txt");
            return File.Exists(filePath) ? File.ReadAllText(filePath) : null;
        }
    }
}
