/*
 * Turns an optional requested upload directory into a full path. Null falls back to the default
 * directory. Any other request must be non-blank, at most 4096 characters, free of control
 * characters, absolute, and an existing directory.
 */
namespace RC.Shared.Protocol;

public static class FileUploadDestination
{
    public static string Resolve(string? requestedDirectory, string defaultDirectory)
    {
        if (requestedDirectory == null)
            return Path.GetFullPath(defaultDirectory);

        if (string.IsNullOrWhiteSpace(requestedDirectory) ||
            requestedDirectory.Length > 4096 ||
            requestedDirectory.Any(char.IsControl))
        {
            throw new InvalidDataException("Invalid upload destination directory.");
        }

        // Off Windows, backslashes become slashes, so \srv\in becomes /srv/in and then counts as
        // fully qualified.
        var rootedDirectory = OperatingSystem.IsWindows()
            ? requestedDirectory
            : requestedDirectory.Replace('\\', '/');
        if (!Path.IsPathFullyQualified(rootedDirectory))
            throw new InvalidDataException("Upload destination must be an absolute directory.");

        var destination = Path.GetFullPath(rootedDirectory);
        if (!Directory.Exists(destination))
            throw new DirectoryNotFoundException("The selected upload destination no longer exists.");
        return destination;
    }
}
