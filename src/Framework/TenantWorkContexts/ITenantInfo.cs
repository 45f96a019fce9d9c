/*
 * Tenant identity that compares as IEquatable and copies its state from another instance through
 * SetFrom.
 */
namespace Allevik.Framework.TenantWorkContexts;

public interface ITenantInfo : IEquatable<ITenantInfo>
{
    /// <summary>
    /// 租户开通后系统给与的唯一标记 , 如果租户的标记为空， 系统会再给您的租户开通时给与这个租户唯一的标记(方便约束)
    /// </summary>
    string Ttid { get; }

    void SetFrom(ITenantInfo tenantInfo);
}
