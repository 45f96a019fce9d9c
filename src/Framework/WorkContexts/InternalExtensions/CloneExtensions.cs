using System.Reflection;

namespace Allevik.Framework.WorkContexts.InternalExtensions;

public static class CloneExtensions
{
    private static readonly MethodInfo MemberwiseCloneMethod =
        typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Reference gives the same object back; MemberWise a shallow copy of it.
    /// </summary>
    public static T CloneByAssignMode<T>(this T source, PropertiesAssignMode assignMode) where T : class
    {
        if (source == null || assignMode == PropertiesAssignMode.Reference)
        {
            return source;
        }

        return (T)MemberwiseCloneMethod.Invoke(source, null);
    }
}
