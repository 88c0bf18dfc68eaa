using System.Collections.Concurrent;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace FastFolder.Core;

/// <summary>
/// Resolves a file's owner on demand, because NTFS keeps the owner in the
/// security descriptor and there is no cheap bulk accessor for it.
///
/// Accounts are cached per SID, so a directory full of files owned by one
/// person costs one translation, not one per file.
/// </summary>
public static class OwnerResolver
{
    /// <summary>
    /// The cache is shared across all calls and never emptied, and it keeps failed lookups as well.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> NameBySid = new();

    /// <summary>
    /// "DOMAIN\user" or "user", with blank meaning no access to the security
    /// descriptor or no one to attribute it to.
    /// </summary>
    public static string Resolve(string path, bool isDirectory)
    {
        // Ownership is read through Windows security descriptors, so other platforms always get a
        // blank.
        if (!OperatingSystem.IsWindows()) return "";
        try
        {
            var section = AccessControlSections.Owner;
            var sid =
                isDirectory ? new DirectoryInfo(path).GetAccessControl(section).GetOwner(typeof(SecurityIdentifier))
                            : new FileInfo(path).GetAccessControl(section).GetOwner(typeof(SecurityIdentifier));
            if (sid is null) return "";
            return NameBySid.GetOrAdd(sid.Value, _ =>
            {
                try
                {
                    var name = sid.Translate(typeof(NTAccount)).Value;
                    // For the local machine the domain part is noise.
                    var host = Environment.MachineName + "\\";
                    return name.StartsWith(host, StringComparison.OrdinalIgnoreCase) ? name[host.Length..] : name;
                }
                catch (IdentityNotMappedException) { return "(unknown account)"; }
                catch { return ""; }
            });
        }
        catch { return ""; }
    }
}
