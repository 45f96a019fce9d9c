/*
 * Reads a CSV stream line by line and rejects the first cell that starts with a formula or control
 * character, giving its 1-based row and column. The stream is rewound only when every cell passes.
 */
using System.Text.RegularExpressions;

namespace Allevik.Framework.FileChecker;

public class CsvCoreHelper
{
    public static (bool, string?) CsvCheck(Stream fileStream)
    {
        using var sr = new StreamReader(fileStream, leaveOpen: true);
        // The character class also contains '|', so cells starting with '|' are rejected too.
        var re = new Regex(@"(^[=|+|\-|@|\t|\r])");
        string? line;
        int row = 1;
        while ((line = sr.ReadLine()) != null)
        {
            var fields = Split(line);
            for (int column = 0; column < fields.Length; column++)
            {
                var cell = fields[column];
                if (re.IsMatch(cell))
                {
                    return (false, $"CSV文件中不能包含=、+、-、@、Tab或回车开头的单元格。第{row}行第{column + 1}列");
                }
            }
            row++;
        }
        if (fileStream.CanSeek)
        {
            fileStream.Seek(0, SeekOrigin.Begin);
        }
        return (true, null);
    }

    /// <summary>
    /// Splits on a comma or tab only where balanced quotes follow, i.e. outside quoted text. It
    /// then strips the outer quotes and collapses doubled quotes; e.g. a,"b,c" gives a and b,c.
    /// </summary>
    static string[] Split(string row) =>
        Regex.Split(row, "[\t,](?=(?:[^\"]|\"[^\"]*\")*$)")
            .Select(s => Regex.Replace(s.Replace("\"\"", "\""), "^\"|\"$", ""))
            .ToArray();
}
