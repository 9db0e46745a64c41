/*
 * Checks that the app config file points the IM and moments servers at the local machine, and that
 * keys it leaves out keep the defaults of a new MobileTcpAppConfig.
 */
using PigeonChat.MobileTcp;
using Xunit;

namespace PigeonChat.Tests;

public class AppConfigTests
{
    [Fact]
    public void AppConfigFile_PointsServersAtThisMachine_AndKeepsDefaultsForUnsetKeys()
    {
        MobileTcpAppConfig.EnsureLoaded();
        var config = MobileTcpAppConfig.Current;
        Assert.Equal("127.0.0.1", config.ImServerHost);
        Assert.Equal(19919, config.ImServerPort);
        Assert.Equal("http://127.0.0.1:19981/", config.HttpMomentsServerRootUrl);
        // AppKey is compared with a fresh instance's default, so the config file must not set it.
        Assert.Equal(new MobileTcpAppConfig().AppKey, config.AppKey);
    }
}
