/*
 * Parameters for one mail send: title, content, recipient and CC strings, attachments and an
 * optional per-request ModernAuth setting.
 */
using System.Net.Mail;

namespace Allevik.Framework.Emails;

public class MailSendRequest
{
    public string? TTID { get; set; }
    public string? MailTitle { get; set; }
    public string? MailContent { get; set; }
    public string? MailTo { get; set; }
    public string? MailCC { get; set; }
    /// <summary>
    /// Defaults to 60 * 1000 = 60000.
    /// </summary>
    public int Timeout { get; set; } = 60 * 1000;
    /// <summary>
    /// 相关邮件设置，优先级大于全局配置中的邮件设置
    /// </summary>
    public EmailSenderSetting.ModernAuthOptions? ModernAuth { get; set; }
    /// <summary>
    /// Starts empty, so attachments can be added directly.
    /// </summary>
    public List<Attachment> Files { get; set; } = new List<Attachment>();
}
