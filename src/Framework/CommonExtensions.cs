/*
 * The three exception helpers walk the same chain from outer to inner, so part n of each joined
 * string describes the same exception.
 */
namespace Allevik;

/// <summary>
/// Small helpers shared by the framework: exception text over the whole inner-exception chain,
/// null-or-empty checks on strings and ForEach on sequences.
/// </summary>
public static class CommonExtensions
{
    public static string FullMessage(this Exception exception)
        => string.Join(" --> ", ExceptionChain(exception).Select(x => x.Message));

    public static string FullExType(this Exception exception)
        => string.Join(" --> ", ExceptionChain(exception).Select(x => x.GetType().FullName));

    public static string FullStacktrace(this Exception exception)
        => string.Join(Environment.NewLine + "--- inner ---" + Environment.NewLine, ExceptionChain(exception).Select(x => x.StackTrace));

    private static IEnumerable<Exception> ExceptionChain(Exception exception)
    {
        // The iterator is lazy and stops at the first null InnerException. A null exception yields
        // nothing, so the helpers return an empty string.
        for (var current = exception; current != null; current = current.InnerException)
        {
            yield return current;
        }
    }

    public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

    public static bool IsNotNullOrEmpty(this string value) => !string.IsNullOrEmpty(value);

    /// <summary>
    /// The loop runs at once, and an exception from the action stops it with the later items
    /// unvisited.
    /// </summary>
    public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
    {
        foreach (var item in source)
        {
            action(item);
        }
    }
}
