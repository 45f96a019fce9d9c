using MailKit.Security;

namespace Allevik.Framework.Emails;

public class EmailSenderSetting
{
	public EmailSenderSetting()
	{
		SmtpServerInfo = new EmailSmtpServerInfo();
	}
	public EmailSmtpServerInfo SmtpServerInfo { get; set; }
	public string? FromAddress { get; set; }
    /// <summary>
    /// When null or not enabled, the SMTP user name and password are presumably the ones used.
    /// </summary>
    public ModernAuthOptions? ModernAuth { get; set; }

	public class EmailSmtpServerInfo
	{
		public string? SmtpServer { get; set; }
		public int SmtpPort { get; set; }
		/// <summary>
		/// Email账户名
		/// </summary>
		public string? SmtpUsername { get; set; }
		/// <summary>
		/// Email账户密码
		/// </summary>
		public string? SmtpPassword { get; set; }
		/// <summary>
		/// 加密方式
		/// </summary>
		public SecureSocketOptions SecureSocketOptions { get; set; }
	}

    /// <summary>
    /// https://learn.microsoft.com/en-gb/exchange/mail-flow/connectors/smtp-relay-oauth-24-client-credentials
    /// </summary>
    public class ModernAuthOptions
    {
        /// <summary>
        /// 是否启动基于Oauth的Smtp认证
        /// </summary>
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Oauth协议 现在只支持 OAuth 2.0 ClientCredential Grant 
        /// </summary>
        public string? Protocol { get; set; }

        /// <summary>
        /// Azure Ad - TenantId
        /// </summary>
        public string? TenantId { get; set; }

        /// <summary>
        /// Azure Ad - ClientId
        /// </summary>
        public string? ClientId { get; set; }

        /// <summary>
        /// Azure Ad - ClientSecret 
        /// </summary>
        public string? ClientSecret { get; set; }

        /// <summary>
        /// Smtp - FromAddress
        /// </summary>
        public string? FromAddress { get; set; }
    }
}
