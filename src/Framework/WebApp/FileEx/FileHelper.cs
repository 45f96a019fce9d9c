/*
 * Builds temporary-file paths under a per-application folder and opens read-only streams that
 * remove their file when closed; the constants are content types for xlsx, xls and UTF-8 CSV
 * downloads.
 */
using System;
using System.IO;

namespace Allevik.Framework.WebApp.FileEx;
public static class FileHelper
{
    public const string ContentType_Xlsx = @"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
    public const string ContentType_Xls = @"application/vnd.ms-excel";
    public const string ContextType_Csv = @"text/csv;charset=utf-8";

    public static String GetRandomFullFilePath(string extension)
    {
        var tempDir = Path.Combine(Path.GetTempPath(), AppDomain.CurrentDomain.FriendlyName);
        if (!Directory.Exists(tempDir))
        {
            Directory.CreateDirectory(tempDir);
        }
        // GetRandomFileName gives a random name with a three-letter extension, e.g. abcd1234.efg,
        // which ChangeExtension turns into abcd1234.xlsx; a blank extension keeps the random one,
        // and no file is created.
        var tempFileName = Path.GetRandomFileName();
        if (!string.IsNullOrWhiteSpace(extension))
        {
            tempFileName = (Path.ChangeExtension(tempFileName, extension));
        }
        return Path.Combine(tempDir, tempFileName);
    }

    public static String GetRandomFullFilePath_xlsx()
    {
        return GetRandomFullFilePath(".xlsx");
    }

    /// <summary>
    /// FileMode.Open requires the file to exist already; disposing the returned stream deletes it,
    /// so the caller owns disposal.
    /// </summary>
    public static FileStream NewFileStream_DeleteOnClose(string path)
    {
        FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.Asynchronous | FileOptions.DeleteOnClose);//FileOptions.DeleteOnClose if no Asynchronous FileStream.CopyTo/CopyToAsync Total IO is not right;
        return stream;
    }
}
