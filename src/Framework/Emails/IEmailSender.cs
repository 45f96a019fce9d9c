/*
 * Sends mail asynchronously: on behalf of a tenant, from the system to tenant managers, or from an
 * explicit message with an explicit sender setting. Attachments are passed as System.Net.Mail
 * Attachment lists.
 */
using System.Net.Mail;

namespace Allevik.Framework.Emails;

/// <summary>
/// The obsolete tenant overload can still be called but raises a compiler warning that points to
/// the MailSendRequest overload. All timeout parameters default to 60000.
/// </summary>
public interface IEmailSender
{
    /// <summary>
    /// 租户发送邮件,
    /// </summary>
    /// <param name="ttid">租户id</param>
    /// <param name="mailTitle">邮件标题</param>
    /// <param name="mailContent">邮件内容</param>
    /// <param name="mailTo">收件人:多个收件人用分号隔开</param>
    [Obsolete("该方法已作废,用SendTenantMailAsync(MailSendRequest request)代替")]
    Task<bool> SendTenantMailAsync(
        string ttid,
        string mailTitle,
        string mailContent,
        string mailTo,
        List<Attachment> Files = null,
        string mailCC = "",
        int timeout = 60000);

    /// <summary>
    /// 租户发送邮件,
    /// </summary>
    Task<bool> SendTenantMailAsync(MailSendRequest request);

    /// <summary>
    /// 系统给租户管理员发送邮件
    /// </summary>
    Task<bool> SendSystemMailAsync(string mailTitle, string mailContent, string mailTo, List<Attachment> Files = null,
        string mailCC = "", int timeout = 60000);

    /// <summary>
    /// 发送邮件
    /// </summary>
    Task SendEmailAsync(EmailMessage emailMessage, EmailSenderSetting emailSenderSetting, int timeout = 60000);
}
