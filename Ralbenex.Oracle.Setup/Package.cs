using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Ralbenex.Oracle.Setup;

/// <summary>
/// The app's files travel inside setup: the build embeds the app's output folder as the zip
/// resource Oracle.Payload and a <see cref="Record"/> of every file's SHA-256 as Oracle.Record.
/// The install is per user: the files under Root, a Start menu shortcut and an uninstall entry.
/// The device identity and settings live under LocalAppData\Ralbenex and are never touched.
/// </summary>
static class Package {
	const string Product = "Ralbenex Oracle", Executable = "Ralbenex.Oracle.exe", SetupName = "Ralbenex.Oracle.Setup.exe",
		UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RalbenexOracle";
	internal static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "RalbenexOracle");
	static string Shortcut => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Product + ".lnk");

	/// <summary>
	/// Checks every payload file against the record and, given a folder, writes the files there.
	/// A missing, extra or changed file, or a record for another product or version, throws.
	/// </summary>
	internal static Record Payload(string? destination) {
		var setup = Assembly.GetExecutingAssembly();
		Record record;
		using (var json = new StreamReader(setup.GetManifestResourceStream("Oracle.Record") ?? throw new InvalidDataException("Setup holds no payload.")))
			record = new JavaScriptSerializer().Deserialize<Record>(json.ReadToEnd());
		if (record?.Product != Product || record.Version != setup.GetName().Version.ToString(3) || record.Files?.ContainsKey(Executable) != true)
			throw new InvalidDataException("The setup payload is not this version of Oracle.");
		var unseen = new HashSet<string>(record.Files.Keys);
		using var zip = new ZipArchive(setup.GetManifestResourceStream("Oracle.Payload") ?? throw new InvalidDataException("Setup holds no payload."), ZipArchiveMode.Read);
		var buffer = new byte[81920];
		foreach (var entry in zip.Entries) {
			var name = entry.FullName.Replace('\\', '/');
			if (name.EndsWith("/")) continue;
			if (!unseen.Remove(name)) throw new InvalidDataException("The setup payload is damaged.");
			var target = destination == null ? null : Path.Combine(destination, name);
			if (target != null) Directory.CreateDirectory(Path.GetDirectoryName(target));
			using (var sha = SHA256.Create()) using (var input = entry.Open())
			using (var output = target == null ? Stream.Null : new FileStream(target, FileMode.CreateNew)) {
				for (int read; (read = input.Read(buffer, 0, buffer.Length)) > 0;) {
					sha.TransformBlock(buffer, 0, read, null, 0); output.Write(buffer, 0, read);
				}
				sha.TransformFinalBlock(buffer, 0, 0);
				if (!string.Equals(BitConverter.ToString(sha.Hash).Replace("-", ""), record.Files[name], StringComparison.OrdinalIgnoreCase))
					throw new InvalidDataException("The setup payload is damaged.");
			}
		}
		if (unseen.Count != 0) throw new InvalidDataException("The setup payload is damaged.");
		return record;
	}

	/// <summary>
	/// Installs over Root. The files are first written and checked in a folder beside it, then
	/// moved in, so a damaged payload leaves Root as it was.
	/// </summary>
	internal static void Install() {
		NoLinks(Root);
		RequireClosed();
		var staging = Root + ".new";
		if (Directory.Exists(staging)) Directory.Delete(staging, true);
		var record = Payload(staging);
		foreach (var name in record.Files!.Keys) {
			var target = Path.Combine(Root, name);
			Directory.CreateDirectory(Path.GetDirectoryName(target));
			if (File.Exists(target)) File.Delete(target);
			File.Move(Path.Combine(staging, name), target);
		}
		Directory.Delete(staging, true);
		// Setup stays beside the app, so the uninstall entry can start its window.
		var setup = CopySetup(Root);
		using (var entry = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
			entry.SetValue("DisplayName", Product); entry.SetValue("DisplayVersion", record.Version!);
			entry.SetValue("Publisher", "Ralbenex Technologies"); entry.SetValue("DisplayIcon", Path.Combine(Root, Executable));
			entry.SetValue("InstallLocation", Root); entry.SetValue("UninstallString", "\"" + setup + "\" --uninstall");
			entry.SetValue("NoModify", 1); entry.SetValue("NoRepair", 1);
		}
		// Mono has no Start menu folder and no shell, so there the shortcut is left out.
		if (Environment.GetFolderPath(Environment.SpecialFolder.Programs).Length == 0) return;
		var shell = Type.GetTypeFromProgID("WScript.Shell", true);
		object link = shell.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, Activator.CreateInstance(shell), new object[] { Shortcut });
		link.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { Path.Combine(Root, Executable) });
		link.GetType().InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Root });
		link.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
	}

	/// <summary>
	/// The window may itself run from Root, so a copy in a temporary folder removes the app once
	/// this process has exited (--cleanup).
	/// </summary>
	internal static void PrepareRemoval() {
		RequireClosed();
		var folder = Path.Combine(Path.GetTempPath(), "RalbenexOracle.Setup." + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(folder);
		using (Process.Start(new ProcessStartInfo(CopySetup(folder), "--cleanup " + Process.GetCurrentProcess().Id) { UseShellExecute = false })) { }
	}

	internal static void Remove(int processId) {
		try {
			// Waits at most 30 s for the window that asked for removal. HasExited is polled because
			// Mono's WaitForExit does not wait for a process it did not start.
			using var window = Process.GetProcessById(processId);
			for (var waited = Stopwatch.StartNew(); !window.HasExited && waited.ElapsedMilliseconds < 30000;) Thread.Sleep(100);
		} catch (ArgumentException) { /* It has already exited. */ }
		NoLinks(Root);
		RequireClosed();
		if (Directory.Exists(Root)) Directory.Delete(Root, true);
		if (Environment.GetFolderPath(Environment.SpecialFolder.Programs).Length != 0 && File.Exists(Shortcut)) File.Delete(Shortcut);
		Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
	}

	/// <summary>
	/// Asks every running copy of Root's app to close. False means a copy still runs because force
	/// close was declined or did not end it.
	/// </summary>
	internal static bool CloseForUpdate(string root, Func<bool> confirmForceClose) {
		var exe = Path.Combine(root, Executable);
		if (!File.Exists(exe)) return true;
		NoLinks(root);
		string canonical;
		using (var file = new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.Read)) canonical = InstalledProcess.CanonicalPath(file);
		var running = InstalledProcess.Find(Path.GetFullPath(exe));
		try {
			foreach (var process in running) if (process.VerifyForClose(canonical)) process.RequestClose();
			if (running.TrueForAll(process => process.WaitForExit(10000))) return true;
			if (!confirmForceClose()) return false;
			foreach (var process in running) process.ForceClose(canonical);
			return running.TrueForAll(process => process.WaitForExit(5000));
		} finally {
			foreach (var process in running) process.Dispose();
		}
	}

	/// <summary>Refuses a directory that is, or lies under, a link or junction.</summary>
	internal static void NoLinks(string directory) {
		for (var dir = new DirectoryInfo(Path.GetFullPath(directory)); dir != null; dir = dir.Parent)
			if (dir.Exists && (dir.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked install folders are not supported.");
	}

	static void RequireClosed() {
		var running = InstalledProcess.Find(Path.GetFullPath(Path.Combine(Root, Executable)));
		foreach (var process in running) process.Dispose();
		if (running.Count != 0) throw new IOException("Oracle is running. Exit it from the Windows system tray and try again.");
	}

	/// <summary>Copies this setup and its .config, where there is one, into a folder.</summary>
	static string CopySetup(string folder) {
		var self = Assembly.GetExecutingAssembly().Location; var copy = Path.Combine(folder, SetupName);
		if (string.Equals(Path.GetFullPath(self), Path.GetFullPath(copy), StringComparison.OrdinalIgnoreCase)) return copy;
		File.Copy(self, copy, true);
		if (File.Exists(self + ".config")) File.Copy(self + ".config", copy + ".config", true);
		// Off Windows the .config maps the Win32 names to a stand-in library beside setup, which goes along.
		foreach (var library in Directory.GetFiles(Path.GetDirectoryName(self), "*.so"))
			if (!File.Exists(Path.Combine(folder, Path.GetFileName(library)))) File.Copy(library, Path.Combine(folder, Path.GetFileName(library)));
		return copy;
	}
}
