using ValdaLio.Core;

namespace ValdaLio.Tests.Core;

public sealed class AddressAndLinkTests
{
    [Theory]
    [InlineData(" mac.local ", "mac.local", null, "mac.local")]
    [InlineData("192.0.2.1:22", "192.0.2.1", 22, "192.0.2.1:22")]
    [InlineData("[2001:db8::1]:5900", "2001:db8::1", 5900, "[2001:db8::1]:5900")]
    [InlineData("2001:db8::1", "2001:db8::1", null, "[2001:db8::1]")]
    public void HostAddressParsesAndRoundTrips(string text, string host, int? port, string shown)
    {
        Assert.True(HostAddress.TryParse(text, out var address));
        Assert.Equal(new HostAddress(host, port), address);
        Assert.Equal(shown, address!.ToString());
        Assert.True(HostAddress.TryParse(shown, out var again));
        Assert.Equal(address, again);
    }

    [Theory]
    [InlineData("")]
    [InlineData("mac.local:0")]
    [InlineData("mac.local:+22")]
    [InlineData("bad_host!")]
    [InlineData("[2001:db8::1]x")]
    [InlineData("[192.0.2.1]:22")]
    [InlineData("2001:db8::zz")]
    public void HostAddressRejects(string text) => Assert.False(HostAddress.TryParse(text, out _));

    [Theory]
    [InlineData("valdalio://alice:secret@mac.local:5900/", "alice", "mac.local:5900")]
    [InlineData("VALDALIO://al%C3%A9x@[::1]:22", "al\u00e9x", "[::1]:22")]
    [InlineData("valdalio://mac.local", null, "mac.local")]
    public void ConnectionLinkKeepsUserAndDropsPassword(string text, string? user, string address)
    {
        Assert.True(ConnectionLink.TryParse(text, out var link));
        Assert.Equal((user, address), (link!.UserName, link.Address.ToString()));
        Assert.DoesNotContain("secret", link.ToString());
    }

    [Theory]
    [InlineData("http://mac.local")]
    [InlineData("valdalio://%zz@mac.local")]
    [InlineData("valdalio://al%4@mac.local")]
    [InlineData("valdalio://%ff@mac.local")]
    [InlineData("valdalio://a@b@mac.local")]
    [InlineData("valdalio://a%0Ab@mac.local")]
    [InlineData("valdalio://2001:db8::1")]
    public void ConnectionLinkRejects(string text) => Assert.False(ConnectionLink.TryParse(text, out _));
}
