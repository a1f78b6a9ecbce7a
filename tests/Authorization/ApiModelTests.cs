/*
 * Checks three API model types on their own, with no server or sign-in: the text form of
 * TempAccessToken, the refusal of unsigned or wrongly signed CanUseResponse values, and the
 * parsing and printing of AppVersion.
 */
using System;
using System.Security.Cryptography;
using Alnolix.Authorization.UserApplicationsApiModel;
using Alnolix.Authorization.UserApplicationsApiModel.TempAccess;
using Alnolix.Authorization.UserApplicationsApiModel.Utils;
using Xunit;

namespace VelreTro.Tests.Authorization
{
    /// <summary>Nothing here is signed: a key the test makes only shows that a missing or random signature is refused.</summary>
    public class ApiModelTests
    {
        [Fact]
        public void TempAccessCode_ReadsBackAsWritten_AndABadCodeIsRefused()
        {
            // The round trip through ToString and ParseCode must give back all three fields
            // unchanged.
            var token = new TempAccessToken { ValidUntil = new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero), RequestCode = "REQ-42", Signature = "c2lnbmF0dXJl" };

            var parsed = TempAccessToken.ParseCode(token.ToString());

            Assert.Equal((token.ValidUntil, token.RequestCode, token.Signature), (parsed.ValidUntil, parsed.RequestCode, parsed.Signature));
            // an expiry given in another time zone reads back as the same instant
            token.ValidUntil = new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.FromHours(2));
            Assert.Equal(token.ValidUntil, TempAccessToken.ParseCode(token.ToString()).ValidUntil);
            Assert.Throws<ArgumentException>(() => TempAccessToken.ParseCode("not-a-code"));
        }

        [Fact]
        public void Signature_IsRefusedWhenMissingOrNotMadeByTheKey()
        {
            using var rsa = RSA.Create(2048);
            var response = new CanUseResponse { CanUseApplication = true, CanUseUntil = DateTimeOffset.UtcNow.AddDays(3) };

            // With no Signature, the check fails with the status "not signed". Random 256 bytes,
            // the length of an RSA-2048 signature, fail with "invalid signature" instead.
            Assert.False(response.HasValidSignature(rsa, out var status));
            Assert.Equal("not signed", status);

            response.Signature = Convert.ToBase64String(RandomNumberGenerator.GetBytes(256));
            Assert.False(response.HasValidSignature(rsa, out status));
            Assert.Equal("invalid signature", status);
        }

        [Fact]
        public void AppVersion_SplitsTheSuffix_AndKeepsThreeParts()
        {
            var beta = AppVersion.Parse("1.10.2.7-beta");
            Assert.Equal(new Version(1, 10, 2, 7), beta.FullValue);
            Assert.Equal(new Version(1, 10, 2), beta.Value);
            Assert.True(beta.HasSuffix);
            Assert.Equal("1.10.2-beta", beta.ToString());

            var plain = AppVersion.Parse("1.9");
            Assert.False(plain.HasSuffix);
            Assert.Equal("1.9", plain.ToString());

            Assert.False(AppVersion.TryParse("v1.2", out _));
            Assert.False(AppVersion.TryParse("1", out _));
        }
    }
}
