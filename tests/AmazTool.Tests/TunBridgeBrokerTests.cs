/*
 * Checks that RunAsync throws ArgumentException for a tun-broker request naming an unexpected pipe
 * or a non-numeric parent id.
 */
using Xunit;

namespace AmazTool.Tests;

public class TunBridgeBrokerTests
{
    [Theory]
    [InlineData("other-pipe", "1")]
    [InlineData("v2rayn-tun-1", "parent")]
    public async Task RunAsyncRefusesMalformedRequest(string pipe, string parentId) =>
        await Assert.ThrowsAsync<ArgumentException>(() => TunBridgeBroker.RunAsync(new[] { "tun-broker", pipe, parentId }));
}
