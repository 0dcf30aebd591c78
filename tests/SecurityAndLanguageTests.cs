/*
 * Protected actions and language jobs: PasswordVerifier checks a PBKDF2 hash (salt and hash made
 * here, the built-in password untouched) and refuses a wrong one; TextCatalog switches English
 * text to Persian.
 */
using System.Security.Cryptography;
using System.Text;
using MelriDor.Localization;
using MelriDor.Security;
using Xunit;

namespace MelriDor.Tests;

public class SecurityAndLanguageTests
{
    [Fact]
    public void Password_matches_only_its_own_hash()
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes("service-42"), salt, 1000, HashAlgorithmName.SHA256, 32);

        Assert.True(PasswordVerifier.MatchesHash("service-42", salt, hash, 1000));
        Assert.False(PasswordVerifier.MatchesHash("service-43", salt, hash, 1000));
        Assert.False(PasswordVerifier.MatchesHash(new string('x', 257), salt, hash, 1000));
        Assert.Throws<ArgumentException>(() => PasswordVerifier.MatchesHash("service-42", Array.Empty<byte>(), hash, 1000));
        Assert.False(PasswordVerifier.VerifyPassword("service-42"));
    }

    [Fact]
    public void Persian_language_translates_and_english_stays()
    {
        Assert.Equal("Disconnect", TextCatalog.Translate("Disconnect", UiLanguage.English));
        Assert.Contains("قطع اتصال", TextCatalog.Translate("Disconnect", UiLanguage.Persian));
        Assert.Equal(UiLanguage.Persian, TextCatalog.ParseLanguageCode(TextCatalog.LanguageCode(UiLanguage.Persian)));
    }
}
