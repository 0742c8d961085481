// Stand-in for the Windows account identity (WindowsIdentity.GetCurrent().User), which Mono does not
// implement. The account is the host's user: its SID is the Unix user's ("S-1-22-1-" and the user id),
// the same on every run for the same account and another for another account.
using System.Runtime.InteropServices;

namespace System.Security.Principal {
  class WindowsIdentity {
    [DllImport("libc")]
    static extern uint getuid();

    public SecurityIdentifier User { get; } = new SecurityIdentifier("S-1-22-1-" + getuid());

    public static WindowsIdentity GetCurrent() { return new WindowsIdentity(); }
  }
}
