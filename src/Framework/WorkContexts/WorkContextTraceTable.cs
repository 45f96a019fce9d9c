using System.Collections.Concurrent;

namespace Allevik.Framework.WorkContexts;

/// <summary>
/// The work contexts attached now, for /req_stat/work_context.
/// </summary>
public class WorkContextTraceTable
{
    public static WorkContextTraceTable Instance { get; } = new();

    private readonly ConcurrentDictionary<IWorkContextCore, WorkContextTraceItem> _items = new(ReferenceEqualityComparer.Instance);

    public void Add(IWorkContextCore workContext)
        => _items[workContext] = new WorkContextTraceItem { ContextId = workContext.ContextId, AttachedAt = DateTime.Now };

    public void Remove(IWorkContextCore workContext) => _items.TryRemove(workContext, out _);

    /// <summary>
    /// Newest first, at most max of them; Item2 is how many are attached in all.
    /// </summary>
    public (List<WorkContextTraceItem>, int) GetWorkContexts(Func<WorkContextTraceItem, bool> filter, int max)
    {
        var items = _items.Values.ToList();
        return (items.Where(filter ?? (_ => true)).OrderByDescending(x => x.AttachedAt).Take(max).ToList(), items.Count);
    }
}

public class WorkContextTraceItem
{
    public string ContextId { get; init; }

    public DateTime AttachedAt { get; init; }

    /// <summary>
    /// Milliseconds since the context was attached.
    /// </summary>
    public long Elapsed => (long)(DateTime.Now - AttachedAt).TotalMilliseconds;
}
