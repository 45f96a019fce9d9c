using OtpNet;

namespace Allevik.Framework.GoogleAuthenticators;

/// <summary>
/// Checks authenticator codes: RFC 6238 TOTP, 30 s steps, 6 digits, base32 secret.
/// </summary>
public class TotpHelper
{
    /// <summary>
    /// True when the code is the one for now or one step before or after. A secret that is not
    /// valid base32 validates nothing.
    /// </summary>
    public bool Validate(string code, string secret)
    {
        byte[] key;
        try
        {
            key = Base32Encoding.ToBytes(secret);
        }
        catch (ArgumentException)
        {
            return false;
        }

        return key.Length > 0 && new Totp(key).VerifyTotp(code, out _, new VerificationWindow(1, 1));
    }
}
