namespace RC.Shared.Security;

/// <summary>
/// Authentication logs must remain diagnosable without exposing recoverable
/// credential material. Known token and password diagnostics retain their
/// identifying text while replacing the sensitive substring.
/// </summary>
public static class SecurityLog
{
    public static string Redact(string text)
        => string.Join(Environment.NewLine, text.Replace("\r\n", "\n").Split('\n')
            .Select(RedactKnownCredential));

    private static string RedactKnownCredential(string line)
    {
        string[] markers = ["generated random password:", "HashHead=", "expected=", "got="];

        foreach (var marker in markers)
        {
            var index = line.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
                return line[..index] + "[credential redacted]";
        }

        return line;
    }
}
