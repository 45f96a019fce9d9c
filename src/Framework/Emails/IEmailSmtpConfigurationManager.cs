/*
 * Returns SMTP sender settings, with an optional ttid defaulting to null.
 */
namespace Allevik.Framework.Emails;

public interface IEmailSmtpConfigurationManager
{
    EmailSenderSetting GetSmtpSetting(string ttid = null);
}
