/*
 * Checks that the legacy HTTP base address is built from environment variables, and that a blank
 * port falls back to 8889.
 */
using PigeonChat.Infrastructure;
using Xunit;

namespace PigeonChat.Tests;

public class AppSettingsTests
{
    [Fact]
    public void LegacyHttpBaseUri_FollowsEnvironment_AndBlankFallsBack()
    {
        Environment.SetEnvironmentVariable("PIGEON_LEGACY_HOST", "127.0.0.1");
        Environment.SetEnvironmentVariable("PIGEON_LEGACY_HTTP_PORT", "18889");
        try
        {
            // The variables are set just before this read, so the properties must read the
            // environment on each access.
            Assert.Equal(new Uri("http://127.0.0.1:18889/"), AppSettings.LegacyHttpBaseUri);
            Environment.SetEnvironmentVariable("PIGEON_LEGACY_HTTP_PORT", " ");
            Assert.Equal(8889, AppSettings.LegacyHttpPort);
        }
        finally
        {
            // Cleared in finally, so later tests see the defaults even when an assertion fails.
            Environment.SetEnvironmentVariable("PIGEON_LEGACY_HOST", null);
            Environment.SetEnvironmentVariable("PIGEON_LEGACY_HTTP_PORT", null);
        }
    }
}
