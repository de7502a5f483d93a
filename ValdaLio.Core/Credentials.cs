namespace ValdaLio.Core;

/// <summary>A username and password, held only for the duration of an attempt and never logged or serialised.</summary>
public sealed class Credentials
{
    public Credentials(string userName, string password)
    {
        UserName = userName;
        // Registering the password lets PasswordRedactor strip it from later outcome details.
        Password = PasswordRedactor.Register(password);
    }

    public string UserName { get; }

    public string Password { get; }

    public override string ToString() => UserName + " (password redacted)";
}
