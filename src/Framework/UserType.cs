namespace Allevik.Framework;

/// <summary>
/// UnSetted is 0, so an unassigned value means the type is unknown rather than any real user type.
/// </summary>
public enum UserType
{
    /// <summary>
    /// 未设置
    /// </summary>
    UnSetted = 0,

    /// <summary>
    /// MMS用户
    /// </summary>
    AppUser = 1,

    /// <summary>
    /// 租户端用户
    /// </summary>
    TenantManagerUser = 2,

    /// <summary>
    /// 移动端用户
    /// </summary>
    MobileUser = 3
}
