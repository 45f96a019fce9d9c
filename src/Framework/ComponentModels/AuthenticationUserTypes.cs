namespace Allevik.Framework.ComponentModels;

/// <summary>
/// Numbering starts at 1; these values are not the same as UserType, whose third member is
/// MobileUser.
/// </summary>
public enum AuthenticationUserTypes
{
    /// <summary>
    /// 系统内用户
    /// </summary>
    AppUser = 1,

    /// <summary>
    /// 租户管理员
    /// </summary>
    TenantManagerUser,

    /// <summary>
    /// 司机端登录
    /// </summary>
    Driver
}
