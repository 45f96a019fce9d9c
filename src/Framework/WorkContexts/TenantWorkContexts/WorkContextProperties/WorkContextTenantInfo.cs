/*
 * Tenant info as carried by a work context, where identity is the Ttid alone. Two instances with
 * equal Ttid compare equal and hash alike, and SetFrom copies that single field.
 */
using Allevik.Framework.TenantWorkContexts;

namespace Allevik.Framework.WorkContexts.TenantWorkContexts.WorkContextProperties;

[Serializable]
public class WorkContextTenantInfo : ITenantInfo, IEquatable<ITenantInfo>
{
    public string Ttid { get; set; } = string.Empty;

    /// <summary>
    ///     Ttid相同即为相等
    /// </summary>
    public bool Equals(ITenantInfo? other)
    {
        return other != null && Ttid == other.Ttid;
    }

    public override bool Equals(object? obj)
    {
        // Any object that is not an ITenantInfo is unequal, so the cast below never yields null
        // for a non-null argument.
        if (obj is not ITenantInfo)
        {
            return false;
        }

        return Equals(obj as ITenantInfo);
    }

    public override int GetHashCode()
    {
        // Hashes Ttid only, which keeps it consistent with Equals.
        return Ttid.GetHashCode();
    }

    public void SetFrom(ITenantInfo tenantInfo)
    {
        // Only Ttid is copied; it is the whole identity used by Equals.
        Ttid = tenantInfo.Ttid;
    }
}
