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

        // The earliest marker in the line hides the rest of it, whichever marker it is.
        var index = markers.Select(marker => line.IndexOf(marker, StringComparison.OrdinalIgnoreCase))
            .Where(found => found >= 0).DefaultIfEmpty(-1).Min();
        return index >= 0 ? line[..index] + "[credential redacted]" : line;
    }
}
