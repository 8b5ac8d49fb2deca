namespace RC.Shared.Security;

public static class SecurityLog {
  public static string Redact(string text) => string.Join(Environment.NewLine,
    text.Replace("\r\n", "\n").Split('\n').Select(line => {
      foreach (var marker in new[] { "generated random password:", "HashHead=", "expected=", "got=" }) {
        var index = line.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (index >= 0) return line[..index] + "[credential redacted]";
      }
      return line;
    }));
}
