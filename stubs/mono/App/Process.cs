// Stand-in for System.Diagnostics.Process.Start with UseShellExecute on a web address, which Mono 6.8
// refuses ("Cannot find the specified file") instead of opening the default browser. Compiled into
// the app only off Windows, where it shadows the name Process inside DesktopWindow: the five portal
// pages (openPortal, openSharePortal, openJoinPortal, openFeedback, openAdministration) and the account's
// unattended review page go to xdg-open (the desktop's browser); everything else, such as starting a
// downloaded installer, goes to the framework unchanged.
using System.Diagnostics;

namespace Ralbenex.Oracle.App {
	partial class DesktopWindow {
		private static class Process {
			public static System.Diagnostics.Process GetCurrentProcess() { return System.Diagnostics.Process.GetCurrentProcess(); }
			public static System.Diagnostics.Process Start(ProcessStartInfo startInfo) {
				if (startInfo.UseShellExecute && System.Uri.TryCreate(startInfo.FileName, System.UriKind.Absolute, out var address) &&
					(address.Scheme == System.Uri.UriSchemeHttps || address.Scheme == System.Uri.UriSchemeHttp))
					return System.Diagnostics.Process.Start(new ProcessStartInfo("xdg-open", "\"" + address.AbsoluteUri + "\"") { UseShellExecute = false });
				return System.Diagnostics.Process.Start(startInfo);
			}
		}
	}
}
