/*
 * Returns the email sender setting for the tenant given by ttid.
 */
namespace Allevik.Framework.Emails;

/// <summary>
/// 租户的Email配置
/// </summary>
public interface ITenantEmailConfigService
{
    EmailSenderSetting GetEmailSetting(string ttid);
}
