/*
 * Unit tests for standalone helpers: Avro round trips, symmetric encryption, password generation,
 * conversion of Turkish wall-clock time, time-of-day strings, token expiry and validation, and
 * converting one message result type into another. Each test builds its own objects, so no state
 * is shared between them.
 */
using FENRENOR.Infrastructure.Application.MessageObject;
using FENRENOR.Infrastructure.OS;
using FENRENOR.Infrastructure.Security;
using FENRENOR.Infrastructure.Serialization.Binary;
using FENRENOR.Infrastructure.Web.Authentication;
using System.Security.Cryptography;

namespace Backend.Tests;

public class HelperTests
{
    [Fact]
    public void AvroSerializer_RoundTripsARecord()
    {
        var bytes = AvroSerializer.Serialize(new SampleRecord { Name = "invoice", Count = 7 });
        var record = AvroSerializer.Deserialize<SampleRecord>(bytes);

        Assert.Equal(("invoice", 7), (record.Name, record.Count));
    }

    [Fact]
    public void SecurityManager_DecryptsWhatItEncrypts()
    {
        ISecurityManager security = new SecurityManager();

        // Keys of 16, 24 and 32 characters must each round trip text that includes a non-ASCII
        // character.
        foreach (var key in new[] { "0123456789abcdef", "0123456789abcdef01234567", "0123456789abcdef0123456789abcdef" })
        {
            var cipher = security.Encrypt("secret text ü", key);
            Assert.NotEqual("secret text ü", cipher);
            Assert.Equal("secret text ü", security.Decrypt(cipher, key));
        }
        // A 9-character key and cipher text that is not Base64 both surface as
        // CryptographicException.
        Assert.Throws<CryptographicException>(() => security.Encrypt("secret", "short key"));
        Assert.Throws<CryptographicException>(() => security.Decrypt("not base64", "0123456789abcdef"));
    }

    [Fact]
    public void GeneratePassword_MeetsTheSettings()
    {
        ISecurityManager security = new SecurityManager();

        // The arguments act as minimum length and minimum number of distinct characters, as the
        // assertions below check.
        var password = security.GeneratePassword(12, 8);
        var lettersOnly = security.GeneratePassword(10, 2, requireDigit: false, requireNonAlphanumeric: false);

        Assert.True(password.Length >= 12 && password.Distinct().Count() >= 8);
        Assert.Contains(password, char.IsUpper);
        Assert.Contains(password, char.IsLower);
        Assert.Contains(password, char.IsDigit);
        // This is the symbol set the test accepts. Digits and symbols are required by default and
        // are switched off for lettersOnly.
        Assert.Contains(password, c => "!@$?_-".Contains(c));
        Assert.True(lettersOnly.Length >= 10);
        Assert.Contains(lettersOnly, char.IsUpper);
        Assert.Contains(lettersOnly, char.IsLower);
    }

    [Fact]
    public void TurkishDateTimeToUtc_ReadsTheWallClockAsTurkishTime()
    {
        IDateTimeProvider provider = new DateTimeProvider();

        // 10:30:15 at UTC-5 must come back as 07:30:15 UTC. The offset is ignored, and the wall
        // clock is read as Turkish time, three hours ahead of UTC.
        var utc = provider.TurkishDateTimeToUtc(new DateTimeOffset(2026, 5, 4, 10, 30, 15, TimeSpan.FromHours(-5)));

        Assert.Equal(new DateTime(2026, 5, 4, 7, 30, 15, DateTimeKind.Utc), utc);
        Assert.Equal(DateTimeKind.Utc, utc!.Value.Kind);
        // Null in gives null out.
        Assert.Null(provider.TurkishDateTimeToUtc(null));
    }

    [Fact]
    public void Time_ValidatesAndFormatsHoursAndMinutes()
    {
        Assert.True(Time.IsValid("09:05"));
        // Each part needs two digits, so single-digit hours or minutes are rejected.
        Assert.False(Time.IsValid("9:5"));
        // 24:00 is rejected, so hours stop at 23.
        Assert.False(Time.IsValid("24:00"));
        Assert.Equal("09:05", Time.ToString(9, 5));
    }

    [Fact]
    public void Token_ExpiresSixtySecondsEarlyAndNeedsItsFields()
    {
        // 50 seconds left already counts as expired and 90 seconds does not, so the early-expiry
        // margin lies between the two.
        Assert.True(new TokenModel { ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(50) }.TokenExpired);
        Assert.False(new TokenModel { ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(90) }.TokenExpired);

        var result = new TokenModelValidator().Validate(new TokenModel { AccessToken = "" });

        // An empty AccessToken and an unset ExpiresAt each give one error, reported in that order.
        Assert.Equal(new[] { "AccessToken", "ExpiresAt" }, result.Errors.Select(e => e.PropertyName));
        Assert.True(new TokenModelValidator().Validate(new TokenModel { AccessToken = "a", ExpiresAt = DateTimeOffset.UtcNow }).IsValid);
    }

    [Fact]
    public void MessageResult_FromOtherKeepsPayloadOrFailure()
    {
        // The string payload is carried over because it fits the object target.
        var success = MessageResult<object>.FromOther(new MessageResult<string>("payload"));
        var failure = MessageResult<object>.FromOther(
            new MessageResult<int>(LocalizedMessage.Create("NotFound", "not-found"), "raw body", ErrorCode.TransientError));

        Assert.True(success.IsSuccess);
        Assert.Equal("payload", success.ResultObject);
        Assert.Equal((ErrorCode.TransientError, "NotFound", "raw body"), (failure.ErrorCode, failure.Message!.Text, failure.DebugMessage));
        Assert.Null(failure.ResultObject);
        // A null source maps to INTEGRATION_LAYER_ERROR instead of throwing.
        Assert.Equal(ErrorCode.INTEGRATION_LAYER_ERROR, MessageResult<string>.FromOther(null!).ErrorCode);
        // A plain MessageObject, or a successful result whose int payload cannot become a string,
        // is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => MessageResult<string>.FromOther(new MessageObject()));
        Assert.Throws<ArgumentException>(() => MessageResult<string>.FromOther(new MessageResult<int>(5)));
        // A null payload counts as a failure with GENERIC_ERROR.
        Assert.Equal(ErrorCode.GENERIC_ERROR, new MessageResult<string>((string?)null).ErrorCode);
    }
}
