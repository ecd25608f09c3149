// Stand-in for System.Security.Principal.WindowsIdentity's GetCurrent(TokenAccessLevels), AccessToken
// and User, which throw NotImplementedException on Mono 6.8. Compiled into setup only off Windows,
// where it shadows the framework name inside that assembly. The token is this process's token from
// the Win32 host stand-in (stubs/win32), and User is read from it, so setup compares like with like.
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace System.Security.Principal {
	internal sealed class WindowsIdentity : IDisposable {
		[DllImport("kernel32.dll")] static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);
		[DllImport("advapi32.dll")] static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);
		[DllImport("advapi32.dll")] static extern bool GetTokenInformation(SafeAccessTokenHandle token, int info, IntPtr value, int bytes, out int needed);
		public SafeAccessTokenHandle AccessToken { get; private set; }
		public SecurityIdentifier User { get; private set; }
		public static WindowsIdentity GetCurrent(TokenAccessLevels access) {
			SafeAccessTokenHandle token;
			using (var process = OpenProcess(0x1000, false, Process.GetCurrentProcess().Id))
				if (!OpenProcessToken(process, (uint)access, out token)) throw new UnauthorizedAccessException();
			GetTokenInformation(token, 1, IntPtr.Zero, 0, out int needed);
			var value = Marshal.AllocHGlobal(needed);
			try {
				if (!GetTokenInformation(token, 1, value, needed, out needed)) throw new UnauthorizedAccessException();
				return new WindowsIdentity { AccessToken = token, User = new SecurityIdentifier(Marshal.ReadIntPtr(value)) };
			} finally { Marshal.FreeHGlobal(value); }
		}
		public void Dispose() { AccessToken.Dispose(); }
	}
}
