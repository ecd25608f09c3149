// Stand-in for System.Security.Principal.WindowsIdentity's GetCurrent().User, which throws
// NotImplementedException on Mono 6.8. Compiled into the app only off Windows, where it shadows
// the framework name inside this assembly. The user's SID is the Unix user's: S-1-22-1-<uid>
// (the Unix-user authority), so each account keeps its own single-instance name.
using System.Runtime.InteropServices;

namespace System.Security.Principal {
	internal sealed class WindowsIdentity {
		[DllImport("libc")] private static extern uint getuid();
		public SecurityIdentifier User { get; private set; }
		public static WindowsIdentity GetCurrent() { return new WindowsIdentity { User = new SecurityIdentifier("S-1-22-1-" + getuid()) }; }
	}
}
