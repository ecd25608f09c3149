/*
 * Finds, verifies and closes running copies of an installed executable so setup can replace it.
 * Find narrows processes by name, then keeps those whose image path matches. OpenUpdateParent and
 * WaitForUpdateParent check a given parent process and coordinate with it through named events.
 * VerifyForClose confirms that a process's image has the expected canonical path and runs under
 * the current user, session and integrity level, and ForceClose calls it before terminating. Each
 * InstalledProcess owns one process handle, which WaitForExit waits on and Dispose releases.
 */
using System;
using System.Collections.Generic;
using System.IO;

using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32.SafeHandles;

namespace Ralbenex.Oracle.Setup;

public sealed class Record
{
	public string? Product { get; set; }
	public string? Version { get; set; }
	public Dictionary<string, string>? Files { get; set; }
}

sealed class InstalledProcess : IDisposable {
	/// <summary>
	/// QueryAndSynchronize combines limited-information query access (0x1000) with SYNCHRONIZE
	/// (0x100000), which WaitForSingleObject needs.
	/// </summary>
	const uint QueryAndSynchronize = 0x00101000, TerminateAccess = 1u, TokenQuery = 0x0008;
	/// <summary>
	/// These are TOKEN_INFORMATION_CLASS values. InvalidParameter is the error OpenProcess reports
	/// when no process has the id.
	/// </summary>
	const int TokenUser = 1, TokenSessionId = 12, TokenIntegrityLevel = 25; const uint InvalidParameter = 87,
		WaitSignaled = 0, WaitTimeout = 0x00000102u;
	/// <summary>
	/// The longest extended-length Windows path, in UTF-16 characters.
	/// </summary>
	const int MaximumPath = 32768;
	const string InspectionFailed = "Setup could not verify a running copy of Oracle. Exit Oracle from the Windows system tray and try again.";
	readonly int pid;
	readonly SafeProcessHandle handle;

	[DllImport("kernel32.dll", SetLastError = true)]
	static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);
	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	static extern bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, StringBuilder name, ref int size);
	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	static extern uint GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder name, uint size, uint flags);
	[DllImport("kernel32.dll", SetLastError = true)]
	static extern uint WaitForSingleObject(SafeProcessHandle process, uint milliseconds);
	[DllImport("kernelbase.dll")]
	static extern bool CompareObjectHandles(SafeProcessHandle first, SafeProcessHandle second);
	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool TerminateProcess(SafeProcessHandle process, uint exitCode);
	[DllImport("advapi32.dll", SetLastError = true)]
	static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);
	[DllImport("advapi32.dll", SetLastError = true)]
	static extern bool GetTokenInformation(SafeAccessTokenHandle token, int info, nint value, int bytes,
		out int needed);
	InstalledProcess(int pid, SafeProcessHandle handle) {
		this.pid = pid; this.handle = handle;
	}
	public void Dispose() => handle.Dispose();
	/// <summary>
	/// Returns null only when the process id no longer exists. Any other failure, such as access
	/// denied, throws instead of skipping the process.
	/// </summary>
	static InstalledProcess? Open(int pid, uint access) {
		var handle = OpenProcess(access, false, pid);
		if (!handle.IsInvalid) return new(pid, handle);
		var error = Marshal.GetLastWin32Error();
		handle.Dispose();
		if (error == InvalidParameter) return null;
		throw new IOException(InspectionFailed, new Win32Exception(error));
	}
	/// <summary>
	/// Processes that exit between listing and opening are skipped. The kept flag moves each
	/// handle's ownership into found, and any exception disposes every handle collected so far. The
	/// image path is a full path, so path must be full to match.
	/// </summary>
	internal static List<InstalledProcess> Find(string path) {
		var found = new List<InstalledProcess>();
		var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path));
		try { foreach (var candidate in processes) {
			var process = Open(candidate.Id, QueryAndSynchronize); if (process == null) continue;
			bool kept = false;
			try {
				var image = process.ImagePath();
				if (image != null && string.Equals(path, image, StringComparison.OrdinalIgnoreCase)) {
					found.Add(process); kept = true;
				}
			} finally { if (!kept) process.Dispose(); } }
		return found;
		} catch {
			foreach (var process in found) process.Dispose();
			throw;
		} finally {
			// Each Process snapshot is disposed whether or not it matched, because only the raw
			// handle is kept.
			foreach (var process in processes) using (process) { }
		}
	}
	/// <summary>
	/// Returns null only when the query failed because the process had already exited. Otherwise it
	/// rethrows the query's error.
	/// </summary>
	string? ImagePath() {
		var name = new StringBuilder(MaximumPath);
		var size = name.Capacity;
		if (QueryFullProcessImageName(handle, 0, name, ref size)) return Path.GetFullPath(name.ToString());
		// Read before WaitForExit, whose call can overwrite the last error.
		int error = Marshal.GetLastWin32Error();
		if (WaitForExit(0)) return null;
		throw new IOException(InspectionFailed, new Win32Exception(error));
	}
	/// <summary>
	/// Flags 0 request the normalized DOS path. The API returns the required size, including the
	/// terminator, when the buffer is too small, so a length at or above capacity means truncation.
	/// </summary>
	internal static string CanonicalPath(FileStream file) {
		var name = new StringBuilder(MaximumPath);
		uint length = GetFinalPathNameByHandle(file.SafeFileHandle, name, unchecked((uint)name.Capacity), 0);
		if (length == 0 || length >= unchecked((uint)name.Capacity)) throw new IOException(InspectionFailed);
		return name.ToString();
	}
	/// <summary>
	/// Keeping the executable open with FileShare.Read blocks writes and deletes while its path is
	/// compared. The caller owns the returned process, which is disposed on any failure.
	/// </summary>
	internal static InstalledProcess OpenUpdateParent(int pid, string expectedPath) {
		Package.NoLinks(Path.GetDirectoryName(expectedPath));
		if ((File.GetAttributes(expectedPath) & FileAttributes.ReparsePoint) != 0)
			throw new IOException(InspectionFailed);
		var process = Open(pid, QueryAndSynchronize) ?? throw new IOException(InspectionFailed);
		try {
			using (var verified = new FileStream(expectedPath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
				if (!process.VerifyForClose(CanonicalPath(verified))) throw new IOException(InspectionFailed);
			}
			return process;
		} catch {
			process.Dispose();
			throw;
		}
	}
	/// <summary>
	/// The three events must already exist, or OpenExisting throws. WaitAny returns 0 for cancel, 1
	/// for proceed and WaitHandle.WaitTimeout on timeout, and only 1 continues. If both events are
	/// set, cancel wins because it has the lower index. Timeout applies to each of the two waits,
	/// so the total can reach twice its value.
	/// </summary>
	internal static bool WaitForUpdateParent(int pid, string expectedPath, Guid token, int timeout) {
		string name = @"Local\RalbenexOracle.Update." + token.ToString("N");
		using var ready = EventWaitHandle.OpenExisting(name + ".Ready");
		using var proceed = EventWaitHandle.OpenExisting(name + ".Proceed");
		using var cancel = EventWaitHandle.OpenExisting(name + ".Cancel");
		using var process = OpenUpdateParent(pid, expectedPath);
		ready.Set();
		if (WaitHandle.WaitAny(new WaitHandle[] { cancel, proceed }, timeout) != 1) return false;
		if (!process.WaitForExit(timeout)) throw new IOException("Oracle did not exit. Update was not applied.");
		return true;
	}
	/// <summary>
	/// The first call passes no buffer only to learn the size, so its expected failure is ignored.
	/// The caller frees the result with FreeHGlobal.
	/// </summary>
	static nint TokenValue(SafeAccessTokenHandle token, int info) {
		GetTokenInformation(token, info, IntPtr.Zero, 0, out var length);
		if (length <= 0) throw new IOException(InspectionFailed);
		nint value = Marshal.AllocHGlobal(length);
		if (GetTokenInformation(token, info, value, length, out _)) return value;
		Marshal.FreeHGlobal(value);
		throw new IOException(InspectionFailed);
	}
	/// <summary>
	/// Both TOKEN_USER and TOKEN_MANDATORY_LABEL begin with a SID pointer into the same buffer, so
	/// the SID is built before the buffer is freed.
	/// </summary>
	static SecurityIdentifier TokenSid(SafeAccessTokenHandle token, int info) {
		var value = TokenValue(token, info);
		try { return new SecurityIdentifier(Marshal.ReadIntPtr(value)); }
		finally { Marshal.FreeHGlobal(value); }
	}
	static int Session(SafeAccessTokenHandle token) {
		var value = TokenValue(token, TokenSessionId);
		try { return Marshal.ReadInt32(value); }
		finally { Marshal.FreeHGlobal(value); }
	}
	/// <summary>
	/// Returns false if the process exits during the checks and true if it is still running and
	/// matches. It throws if it is running but differs. Session 0 is rejected outright.
	/// </summary>
	internal bool VerifyForClose(string expectedCanonicalPath) {
		if (WaitForExit(0)) return false;
		var path = ImagePath(); if (path == null) return false;
		using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
			if (!string.Equals(CanonicalPath(file), expectedCanonicalPath, StringComparison.Ordinal))
				throw new IOException(InspectionFailed);
		}
		if (!OpenProcessToken(handle, TokenQuery, out var token)) {
			token?.Dispose();
			if (WaitForExit(0)) return false;
			throw new IOException(InspectionFailed);
		}
		using (token) using (var current = WindowsIdentity.GetCurrent(TokenAccessLevels.Query)) {
			int session = Session(current.AccessToken);
			if (session == 0 || session != Session(token) ||
				!TokenSid(token, TokenUser).Equals(current.User) ||
				!TokenSid(token, TokenIntegrityLevel).Equals(TokenSid(current.AccessToken, TokenIntegrityLevel)))
				throw new IOException("Oracle is running under a different Windows account, session or security level. Exit it there before updating.");
		}
		// Checked again because the process may exit while the checks run.
		return !WaitForExit(0);
	}
	/// <summary>
	/// CloseMainWindow only posts a close request and returns false when there is no main window.
	/// Lookup failures count as exit only when this handle confirms it.
	/// </summary>
	internal bool RequestClose() {
		if (WaitForExit(0)) return false;
		try {
			using var process = Process.GetProcessById(pid);
			return process.CloseMainWindow();
		} catch (ArgumentException) {
			if (!WaitForExit(0)) throw;
			return false;
		} catch (InvalidOperationException) {
			if (!WaitForExit(0)) throw;
			return false;
		}
	}
	/// <summary>
	/// An unchecked cast maps -1 to 0xFFFFFFFF, the infinite wait.
	/// </summary>
	internal bool WaitForExit(int milliseconds) {
		uint result = WaitForSingleObject(handle, unchecked((uint)milliseconds));
		if (result == WaitSignaled) return true;
		if (result == WaitTimeout) return false;
		throw new IOException(InspectionFailed, new Win32Exception(Marshal.GetLastWin32Error()));
	}
	/// <summary>
	/// CompareObjectHandles confirms that the new terminate-capable handle refers to the same
	/// kernel process, so a reused id is never terminated. A failed TerminateProcess is tolerated
	/// if the process exited anyway.
	/// </summary>
	internal void ForceClose(string expectedCanonicalPath) {
		if (WaitForExit(0)) return;
		using var termination = Open(pid, QueryAndSynchronize | TerminateAccess);
		if (WaitForExit(0)) return;
		if (termination == null || !CompareObjectHandles(handle, termination.handle))
			throw new IOException(InspectionFailed);
		if (termination.VerifyForClose(expectedCanonicalPath) &&
			!TerminateProcess(termination.handle, 1) && !termination.WaitForExit(0))
			throw new IOException("Windows could not force close Oracle. Exit it from the Windows system tray and try again.");
	}
}
