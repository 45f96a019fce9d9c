/*
 * Holds media-type strings as compile-time constants, some of them with a UTF-8 charset suffix.
 */
namespace Allevik.Framework.WebApp;

public static class ContentTypes
{
    /// <summary>
    /// This one has no charset, and ApiClient pairs it with UTF-8 encoding when it builds request
    /// content.
    /// </summary>
    public const string JSON_CONTENT_TYPE = "application/json";

    public const string HTML_CONTENT_TYPE = "text/html; charset=utf-8";

    public const string PLAINTEXT_CONTENT_TYPE = "text/plain; charset=utf-8";

    public const string JSON_WITH_UTF_8_CONTENT = "application/json; charset=utf-8";

    public const string FORM_WITH_UTF_8_CONTENT = "application/x-www-form-urlencoded";
}
