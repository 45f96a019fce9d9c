namespace Allevik.Framework.Security.InputValidations;

public static class CrossSiteScriptingValidation
{
    /// <summary>
    /// True when the text holds '&lt;' followed by a letter, '!', '/' or '?' (the start of a tag,
    /// comment or processing instruction), or holds "&amp;#" (a character reference); matchIndex
    /// is where that starts.
    /// </summary>
    public static bool IsDangerousString(string s, out int matchIndex)
    {
        matchIndex = 0;
        for (var i = 0; i < s.Length - 1; i++)
        {
            var next = s[i + 1];
            if ((s[i] == '<' && (char.IsAsciiLetter(next) || next is '!' or '/' or '?'))
                || (s[i] == '&' && next == '#'))
            {
                matchIndex = i;
                return true;
            }
        }

        return false;
    }
}
