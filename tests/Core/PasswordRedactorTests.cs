using ValdaLio.Core;

namespace ValdaLio.Tests.Core;

public sealed class PasswordRedactorTests
{
    static PasswordRedactorTests()
    {
        PasswordRedactor.Register("p\"&s w0rd");
        PasswordRedactor.Register("Qz7Qz");
    }

    [Theory]
    [InlineData("echo p\"&s w0rd.", "echo [redacted].")]
    [InlineData("{\"pw\":\"p\\u0022\\u0026s w0rd\"}", "{\"pw\":\"[redacted]\"}")]
    [InlineData("?pw=p%22%26s%20w0rd&x", "?pw=[redacted]&x")]
    [InlineData("?pw=p%22%26s+w0rd&x", "?pw=[redacted]&x")]
    [InlineData("xQz7Qz7Qzy", "x[redacted]y")]
    [InlineData("nothing here", "nothing here")]
    public void RedactsEveryFormAndMergesOverlaps(string message, string expected) =>
        Assert.Equal(expected, PasswordRedactor.Redact(message));

    [Fact]
    public void OutcomesAndCloseReasonsRedact()
    {
        _ = new Credentials("alice", "redactor-pw-3");

        Assert.Equal("bad [redacted]", ConnectOutcome.Fail(ConnectOutcomeKind.AuthFailed, "bad redactor-pw-3").Detail);
        Assert.Equal("[redacted] echoed", new SessionClosedEventArgs("redactor-pw-3 echoed").Error);
    }
}
