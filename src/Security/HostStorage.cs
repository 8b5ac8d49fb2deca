/*
 * Moves host data once from a legacy folder under the common application data directory into the
 * new one. Initialize calls Migrate. Migrate prepares the destination and returns early if a
 * marker file exists. Otherwise it copies a fixed list of files and every top-level file in a logs
 * subfolder through CopyFile, and only then creates the marker. CopyFile skips missing sources and
 * existing destinations, so an interrupted run can be repeated and only fills in what is still
 * missing.
 */
using System.Runtime.Versioning;

namespace RC.Shared.Security;

[SupportedOSPlatform("windows")]
public static class HostStorage
{
    public static readonly string DataDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Selterel"
    );

    private static readonly string LegacyDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "RC.Host"
    );

    public static void Initialize(bool includeCurrentUser = false) =>
        Migrate(LegacyDirectory, DataDirectory, includeCurrentUser);

    public static void Migrate(string source, string destination, bool includeCurrentUser)
    {
        WindowsPrivateStorage.EnsureDirectory(destination, includeCurrentUser, true);
        var marker = Path.Combine(destination, ".storage-migrated");
        WindowsPrivateStorage.RejectReparsePoints(marker);
        // Only the marker's presence matters: the code never reads its content.
        if (File.Exists(marker))
        {
            return;
        }

        WindowsPrivateStorage.RejectReparsePoints(source);
        foreach (
            var file in new[]
            {
                "config.dat",
                "machineid.dat",
                "install.log",
                "crash.log",
                "update.log",
            }
        )
        {
            CopyFile(Path.Combine(source, file), Path.Combine(destination, file), includeCurrentUser);
        }

        var sourceLogs = Path.Combine(source, "logs");
        WindowsPrivateStorage.RejectReparsePoints(sourceLogs);
        if (Directory.Exists(sourceLogs))
        {
            var destinationLogs = Path.Combine(destination, "logs");
            WindowsPrivateStorage.EnsureDirectory(
                destinationLogs,
                includeCurrentUser,
                allowTraversal: false
            );
            // Only files directly inside logs are copied, because subfolders are not enumerated.
            foreach (var log in Directory.EnumerateFiles(sourceLogs))
            {
                CopyFile(
                    log,
                    Path.Combine(destinationLogs, Path.GetFileName(log)),
                    includeCurrentUser
                );
            }
        }

        // The marker is created last, so an exception from any copy leaves it absent and the next
        // Initialize retries the whole migration.
        using var stream = new FileStream(
            marker,
            FileMode.OpenOrCreate,
            FileAccess.Write,
            FileShare.ReadWrite
        );
    }

    private static void CopyFile(string source, string destination, bool includeCurrentUser)
    {
        WindowsPrivateStorage.RejectReparsePoints(source);
        WindowsPrivateStorage.RejectReparsePoints(destination);
        // An existing destination is never overwritten, so data already in the new folder wins
        // over the legacy copy.
        if (!File.Exists(source) || File.Exists(destination))
        {
            return;
        }

        // A GUID makes the name unique across processes.
        var temporary = Path.Combine(
            Path.GetDirectoryName(destination)!,
            $"migration-{Guid.NewGuid():N}.tmp"
        );
        try
        {
            // Copying to a temporary name and protecting it before the move means the final name
            // appears only once the file is complete and protected.
            File.Copy(source, temporary);
            WindowsPrivateStorage.ProtectFile(temporary, includeCurrentUser);
            try
            {
                // If the move fails because another process already created the destination, the
                // catch keeps that file and the finally removes the temporary copy.
                File.Move(temporary, destination);
            }
            catch (IOException) when (File.Exists(destination))
            {
                // The destination appeared under us — keep whatever it is.
            }
        }
        finally
        {
            // This also cleans up after a failed copy or ProtectFile, and the exception still
            // propagates.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }
}
