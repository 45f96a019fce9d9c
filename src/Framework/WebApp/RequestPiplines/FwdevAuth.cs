/*
 * Issues and checks HMAC-SHA256 signed JWTs for the diagnostic endpoints. GetAccessCode turns a
 * code accepted by TotpHelper.Validate against the fixed GaSecret into a token.
 * ValidateAccessToken checks a token's signature, issuer and lifetime against the same fixed
 * SigningKey. The class holds no state, so callers create an instance per request.
 */
using Allevik.Framework.GoogleAuthenticators;
using Microsoft.IdentityModel.Tokens;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Text;

namespace Allevik.Framework.WebApp.RequestPiplines
{
    public class FwdevAuth
    {
        private const string GaSecret = "GA_SECRET_PLACEHOLDER";

        private const string AccessTokenIssure = "AllevikFramework";

        private const string SigningKey = "SIGNING-KEY-PLACEHOLDER-000000000000";

        public string GetAccessCode(string code)
        {
            var helper = new TotpHelper();
            // Any code that the helper rejects yields an empty string, which the access_code
            // endpoint answers with 401.
            if (helper.Validate(code, GaSecret))
            {
                return GenerateAccessToken();
            }

            return string.Empty;
        }


        /// <summary>
        /// The token carries only an issuer and a validity window, with no audience or subject. It
        /// is valid from 30 seconds before issue until 12 hours 30 seconds after; for example, a
        /// token issued at 08:00:00 runs from 07:59:30 to 20:00:30.
        /// </summary>
        public string GenerateAccessToken()
        {
            var currentDate = DateTime.Now;

            var credentials = new SigningCredentials(
                new SymmetricSecurityKey(Encoding.ASCII.GetBytes(SigningKey)),
                "HS256");

            var token = new JwtSecurityToken(
                issuer: AccessTokenIssure,
                expires: currentDate.Add(new TimeSpan(12, 0, 0)).AddSeconds(30), // Token有效期为12小时，添加30秒容差
                notBefore: currentDate.AddSeconds(-30), // 向前30秒，减少时间同步问题
                signingCredentials: credentials);

            var encodedToken = new JwtSecurityTokenHandler().WriteToken(token);

            return encodedToken;
        }

        public void ValidateAccessToken(string accessToken)
        {
            // Set validation parameters
            var tokenHandler = new JwtSecurityTokenHandler();
            var validationParameters = new TokenValidationParameters
            {
                IssuerSigningKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(SigningKey)),
                ValidateIssuerSigningKey = true,
                ValidateLifetime = true,
                ValidateAudience = false,
                ValidateIssuer = true,
                ValidIssuers = new[] { AccessTokenIssure }
            };
            // The audience is not checked. For a bad signature, a wrong issuer or an expired
            // token, ValidateToken throws its own exception rather than returning null.
            if (tokenHandler.ValidateToken(accessToken, validationParameters, out var validatedToken) is null)
            {
                throw new Exception("无效的AccessToken");
            }

            // This repeats the lifetime check without clock skew.
            if (validatedToken.ValidFrom > DateTime.UtcNow
                || validatedToken.ValidTo < DateTime.UtcNow)
            {
                // A token whose ValidTo passed 2 minutes ago still passes ValidateToken within the
                // default 5-minute skew, but it is rejected here.
                throw new Exception("AccessToken过期");
            }
        }
    }
}
