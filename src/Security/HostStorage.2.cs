using System.Runtime.Versioning;

namespace RC.Shared.Security;

[SupportedOSPlatform("windows")]
public static class HostStorage {
  public static readonly string DataDirectory = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Selterel");
  private static readonly string LegacyDirectory = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RC.Host");
  public static void Initialize(bool includeCurrentUser = false) => Migrate(LegacyDirectory, DataDirectory, includeCurrentUser);
  public static void Migrate(string source, string destination, bool includeCurrentUser) {
    WindowsPrivateStorage.EnsureDirectory(destination, includeCurrentUser, true);
    var marker = Path.Combine(destination, ".storage-migrated");
    WindowsPrivateStorage.RejectReparsePoints(marker);
    if (File.Exists(marker)) return;
    WindowsPrivateStorage.RejectReparsePoints(source);
    foreach (var name in new[] { "config.dat", "machineid.dat", "install.log", "crash.log", "update.log" })
      CopyFile(Path.Combine(source, name), Path.Combine(destination, name), includeCurrentUser);
    var legacyLogs = Path.Combine(source, "logs");
    WindowsPrivateStorage.RejectReparsePoints(legacyLogs);
    if (Directory.Exists(legacyLogs)) {
      var logs = Path.Combine(destination, "logs");
      WindowsPrivateStorage.EnsureDirectory(logs, includeCurrentUser, false);
      foreach (var file in Directory.EnumerateFiles(legacyLogs))
        CopyFile(file, Path.Combine(logs, Path.GetFileName(file)), includeCurrentUser);
    }
    using var _ = new FileStream(marker, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
  }
  private static void CopyFile(string source, string destination, bool includeCurrentUser) {
    WindowsPrivateStorage.RejectReparsePoints(source);
    WindowsPrivateStorage.RejectReparsePoints(destination);
    if (!File.Exists(source) || File.Exists(destination)) return;
    var temp = Path.Combine(Path.GetDirectoryName(destination)!, $"migration-{Guid.NewGuid():N}.tmp");
    try {
      File.Copy(source, temp);
      WindowsPrivateStorage.ProtectFile(temp, includeCurrentUser);
      try { File.Move(temp, destination); } catch (IOException) when (File.Exists(destination)) { }
    } finally { if (File.Exists(temp)) File.Delete(temp); }
  }
}
