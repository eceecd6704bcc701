using Xunit;

namespace AmazTool.Tests;

public class TunBridgeBrokerTests
{
    [Theory]
    [InlineData("tun-broker", "other-pipe", "1")]
    [InlineData("tun-broker", "v2rayn-tun-1", "parent")]
    public async Task RunAsyncRefusesMalformedRequest(string mode, string pipe, string parentId) =>
        await Assert.ThrowsAsync<ArgumentException>(() => TunBridgeBroker.RunAsync(new[] { mode, pipe, parentId }));
}
