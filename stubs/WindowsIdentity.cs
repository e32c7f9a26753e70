// Stand-in for System.Security.Principal.WindowsIdentity, compiled only off Windows, where Mono
// leaves GetCurrent().User unimplemented. User is the Unix user's SID, S-1-22-1-<uid>.
using System.IO;
using System.Linq;

namespace System.Security.Principal
{
    internal sealed class WindowsIdentity
    {
        public SecurityIdentifier User { get; private set; }

        public static WindowsIdentity GetCurrent()
        {
            // The line reads "Uid:" followed by the real, effective, saved and file-system uids.
            string uid = File.ReadLines("/proc/self/status").First(line => line.StartsWith("Uid:")).Split('\t')[1];
            return new WindowsIdentity { User = new SecurityIdentifier("S-1-22-1-" + uid) };
        }
    }
}
