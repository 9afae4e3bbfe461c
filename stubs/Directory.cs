// Stand-in for the Windows folder ACL, compiled in only off Windows: Mono cannot read
// a folder's access control list there, so this answers from the folder's attributes.
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DwgThumbnailHelper
{
    static class Directory
    {
        public static DirectorySecurity GetAccessControl(string path)
        {
            // Unlike .NET, no real ACL: the read-only flag alone decides.
            var access = (File.GetAttributes(path) & FileAttributes.ReadOnly) == 0 ? AccessControlType.Allow : AccessControlType.Deny;
            var security = new DirectorySecurity();
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.Write, access));
            return security;
        }
    }
}
