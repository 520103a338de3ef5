/*
 * Holds the tokens and expiry from an authentication response, plus a validator that requires an
 * access token and an expiry.
 */
using System;
using System.ComponentModel.DataAnnotations;
using FluentValidation;

namespace FENRENOR.Infrastructure.Web.Authentication
{
    public class TokenModel
    {
        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }
        public string IdentityToken { get; set; }
        public DateTimeOffset ExpiresAt { get; set; }

        public bool TokenExpired
        {
            get
            {
                // The token counts as expired 60 seconds early, so one that expires in 30 seconds
                // already reports expired.
                return ExpiresAt.AddSeconds(-60).ToUniversalTime() <= DateTime.UtcNow;
            }
        }
    }
    public class TokenModelValidator : AbstractValidator<TokenModel>
    {
        public TokenModelValidator()
        {
            RuleFor(item => item.AccessToken).NotEmpty();
            RuleFor(item => item.ExpiresAt).NotEmpty();
        }
    }
}
