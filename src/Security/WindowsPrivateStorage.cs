using System.IO;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace RC.Shared.Security;

/// <summary>
/// Windows-specific filesystem protection for application-private state,
/// logs and update binaries. Non-Windows platforms do not use these helpers and
/// must provide equivalent private permissions before other hosts are added.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsPrivateStorage
{
    public static bool IsPrivileged
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return identity.IsSystem || new WindowsPrincipal(identity)
                .IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    public static void RejectReparsePoints(string path)
    {
        var full = Path.GetFullPath(path);
        for (var current = full; !string.IsNullOrEmpty(current);
             current = Path.GetDirectoryName(current))
        {
            if (!File.Exists(current) && !Directory.Exists(current)) continue;
            // Never follow a symlink/junction/mount-point while creating or
            // repairing private state or replacing authenticated executables.
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Security-sensitive paths cannot contain reparse points.");
        }
    }

    /// <summary>
    /// Configuration and update state are machine-wide. Keep child ACEs with
    /// SYSTEM and elevated writers only. Do not add an all-users terminating
    /// inherit-only grant, which would make every descendant unwritable.
    /// </summary>
    public static DirectorySecurity DirectoryPermissions(bool includeCurrentUser,
        bool allowTraversal = false)
    {
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var identity in AllowedIdentities(includeCurrentUser))
            security.AddAccessRule(new FileSystemAccessRule(
                identity,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        security.SetOwner(Owner());

        if (allowTraversal)
            // ABSOLUTE-PATH TRAVERSAL ONLY. This is a parent rule rather than an
            // inherited all-users grant, so an elevated flow can pass through
            // common ancestors such as ProgramData while the private state below
            // remains owner-only / SYSTEM / BUILTIN Administrators.
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.ExecuteFile,
                InheritanceFlags.None,
                PropagationFlags.None,
                AccessControlType.Allow));

        return security;
    }

    public static void EnsureDirectory(string path, bool includeCurrentUser = false,
        bool allowTraversal = false)
    {
        RejectReparsePoints(path);
        var directory = new DirectoryInfo(path);
        // The final ACL must be explicit, even when the ancestor already
        // contained broader inherited permissions.
        directory.Create(DirectoryPermissions(includeCurrentUser, allowTraversal));
        directory.SetAccessControl(DirectoryPermissions(includeCurrentUser, allowTraversal));
        RejectReparsePoints(path);
    }

    public static void ProtectFile(string path, bool includeCurrentUser = false)
        => SetFilePermissions(path, includeCurrentUser, allowReadAndExecute: false);

    /// <summary>
    /// Executable trees must be readable/executable by the non-elevated
    /// interactive client, while write access remains owner/SYSTEM/Admin.
    /// This is narrower than an inherited Users write ACE.
    /// </summary>
    public static DirectorySecurity ExecutableDirectoryPermissions(bool includeCurrentUser = false)
    {
        var security = DirectoryPermissions(includeCurrentUser, allowTraversal: false);
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
            FileSystemRights.ReadAndExecute,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
            PropagationFlags.None,
            AccessControlType.Allow));
        return security;
    }

    public static void EnsureExecutableDirectory(string path)
    {
        RejectReparsePoints(path);
        var directory = new DirectoryInfo(path);
        directory.Create(ExecutableDirectoryPermissions());
        directory.SetAccessControl(ExecutableDirectoryPermissions());
        RejectReparsePoints(path);
    }

    public static void ProtectExecutable(string path, bool includeCurrentUser = false)
        => SetFilePermissions(path, includeCurrentUser, allowReadAndExecute: true);

    private static void SetFilePermissions(string path, bool includeCurrentUser,
        bool allowReadAndExecute)
    {
        RejectReparsePoints(path);
        if (!File.Exists(path)) return;
        var security = new FileSecurity();
        // Replace, do not merely append to, inherited ACLs.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var identity in AllowedIdentities(includeCurrentUser))
            security.AddAccessRule(new FileSystemAccessRule(identity,
                FileSystemRights.FullControl, AccessControlType.Allow));
        security.SetOwner(Owner());
        if (allowReadAndExecute)
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.ReadAndExecute, AccessControlType.Allow));
        new FileInfo(path).SetAccessControl(security);
    }

    private static SecurityIdentifier Owner() => IsPrivileged
        ? new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
        : WindowsIdentity.GetCurrent().User!;

    private static IEnumerable<SecurityIdentifier> AllowedIdentities(bool includeCurrentUser)
    {
        yield return new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        yield return new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        if (includeCurrentUser) yield return WindowsIdentity.GetCurrent().User!;
    }
}
