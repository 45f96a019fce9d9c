/*
 * Picks a content check by file extension and throws an Exception carrying the checker's message
 * when a PDF or CSV fails. Afterwards it rewinds the stream if the stream can seek.
 */
namespace Allevik.Framework.FileChecker;

public class FileCheckService : IFileCheckService
{
    public void CheckFile(Stream fileStream, string filenameExtension)
    {
        // The match is exact and case-sensitive, so ".PDF" or any other extension skips all
        // checks.
        switch (filenameExtension)
        {
            case ".pdf":
                if (PdfCoreHelper.IsPdfHaveJavascriptNetCore(fileStream))
                {
                    throw new Exception("PDF文件不允许含有JavaScript");
                }
                break;
            case ".csv":
                var (result, msg) = CsvCoreHelper.CsvCheck(fileStream);
                if (!result)
                {
                    throw new Exception(msg);
                }
                break;
        }
        if (fileStream.CanSeek && fileStream.Position != 0)
        {
            fileStream.Seek(0, SeekOrigin.Begin);
        }
    }
}
