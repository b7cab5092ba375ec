/*
 * Checks that protecting a secret round-trips on Windows, where the output carries a dpapi:
 * prefix, and yields an empty string rather than the plain text on other systems; a malformed
 * protected value and an empty input both give empty strings.
 */
using AlveTia.Infrastructure.Services;

namespace AlveTia.Tests.Infrastructure;

public class DpapiSecretProtectorTests
{
    [Fact]
    public void Protect_RoundTripsWhereDpapiExistsAndNeverKeepsPlainTextWhereItDoesNot()
    {
        var protector = new DpapiSecretProtector();

        var protectedText = protector.Protect("bot-token");

        if (OperatingSystem.IsWindows())
        {
            Assert.StartsWith("dpapi:", protectedText);
            Assert.Equal("bot-token", protector.Unprotect(protectedText));
        }
        else
        {
            Assert.Equal(string.Empty, protectedText);
        }

        Assert.Equal(string.Empty, protector.Unprotect("dpapi:not base64!"));
        Assert.Equal(string.Empty, protector.Protect(string.Empty));
    }
}
