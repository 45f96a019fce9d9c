using Allevik.Framework.TenantWorkContexts;

namespace Allevik.Framework;

/// <summary>
/// Read side of the per-request context; the setter interface fills it.
/// </summary>
public interface IWorkContext : IWorkContextCore
{
    /// <summary>
    /// Two tenants compare equal by Ttid through ITenantInfo equality.
    /// </summary>
    ITenantInfo Tenant { get; }

    /// <summary>
    /// 用户类型, 如果是租户用户的话, 这里是空, 如果有值的话会返回用户类型(登入的位置)
    /// </summary>
    UserType UserType { get; }
}

/// <summary>
/// Kept apart from IWorkContext so consumers get read-only access and only pipeline code writes.
/// </summary>
public interface IWorkContextSetter : IWorkContextCoreSetter
{
    /// <summary>
    /// <para>租户信息</para>
    /// <para>
    /// 如果想定义自己的租户信息类型, 这个类型需要实现 <see cref="ITenantInfo" /> 这个接口 <br/>
    /// 接口作用是 比较租户标记是否相等 (系统收费标志有可能为空建议比较租户标记)
    /// </para>
    /// </summary>
    void SetTenant(ITenantInfo tenantInfo);

    /// <summary>
    /// 用户类型
    /// </summary>
    UserType UserType { get; set; }
}
