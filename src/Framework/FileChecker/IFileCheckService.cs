/*
 * Checks a file stream together with its extension, and returns nothing.
 */
namespace Allevik.Framework.FileChecker;

public interface IFileCheckService
{
    void CheckFile(Stream fileStream, string filenameExtension);
}
