/*
 * Runs the built setup program as a child process against a temporary profile and checks its
 * payload check, per-user install, reinstall and removal. Every child gets HOME and LOCALAPPDATA
 * pointing into the test's own folder and has XDG_DATA_HOME removed, so the install lands under
 * Root whichever variable setup reads. The expected file hashes come from the Oracle.Record
 * resource of the setup assembly itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using Record = Ralbenex.Oracle.Setup.Record;
using Xunit;

namespace Ralbenex.Oracle.Tests
{
    // Setup runs as a child process whose HOME (LOCALAPPDATA on Windows) is a temporary folder,
    // so its per-user install folder lies inside that folder.
    public sealed class SetupTests : IDisposable
    {
        /// <summary>
        /// The setup program is the assembly that defines Record, so the test runs the very file it
        /// reads the record from.
        /// </summary>
        private static readonly string Setup = typeof(Record).Assembly.Location;
        private readonly string home = Path.Combine(Path.GetTempPath(), "oracle-setup-" + Guid.NewGuid().ToString("N"));
        private string LocalData { get { return Path.Combine(home, ".local", "share"); } }
        private string Root { get { return Path.Combine(LocalData, "Programs", "RalbenexOracle"); } }

        public SetupTests() { Directory.CreateDirectory(home); }
        public void Dispose() { if (Directory.Exists(home)) Directory.Delete(home, true); }

        private Process Start(string exe, string arguments)
        {
            var start = new ProcessStartInfo(exe, arguments) { UseShellExecute = false };
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["LOCALAPPDATA"] = LocalData;
            // Removed so that the data folder falls back to HOME/.local/share instead of a value
            // inherited from the runner.
            start.EnvironmentVariables.Remove("XDG_DATA_HOME");
            return Process.Start(start);
        }

        private int Run(string exe, string arguments)
        {
            using (var process = Start(exe, arguments))
            {
                Assert.True(process.WaitForExit(60000));
                return process.ExitCode;
            }
        }

        private static string Sha256(string path)
        {
            // Upper-case hex without dashes, the form in which the record's hashes are compared.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
        }

        [Fact]
        public void PayloadCheckPassesTheBuiltSetupAndFailsADamagedCopy()
        {
            Assert.Equal(0, Run(Setup, "--verify-payload"));
            // Flips one byte in the middle of the first file's data in the embedded zip.
            var bytes = File.ReadAllBytes(Setup);
            // Finds the first local file header signature, PK followed by bytes 3 and 4, taken as
            // the start of the embedded zip.
            int zip = Enumerable.Range(0, bytes.Length - 4).First(i => bytes[i] == 'P' && bytes[i + 1] == 'K' && bytes[i + 2] == 3 && bytes[i + 3] == 4);
            // The local header is 30 bytes long, followed by the file name (length at offset 26)
            // and the extra field (length at offset 28); adding half the compressed size (at
            // offset 18) lands mid-data. With a 20-byte name, no extra field and 1000 bytes of
            // data, the flipped byte lies at zip + 550.
            bytes[zip + 30 + BitConverter.ToUInt16(bytes, zip + 26) + BitConverter.ToUInt16(bytes, zip + 28) + BitConverter.ToInt32(bytes, zip + 18) / 2] ^= 0xFF;
            var damaged = Path.Combine(home, Path.GetFileName(Setup));
            File.WriteAllBytes(damaged, bytes);
            // Exit code 1 marks a failed check.
            Assert.Equal(1, Run(damaged, "--verify-payload"));
        }

        [Fact]
        public void InstallUpdateAndRemoveKeepTheDeviceIdentity()
        {
            Dictionary<string, string> files;
            using (var record = new StreamReader(typeof(Record).Assembly.GetManifestResourceStream("Oracle.Record")))
                files = new JavaScriptSerializer().Deserialize<Record>(record.ReadToEnd()).Files;
            Assert.Equal(0, Run(Setup, "--install-current-user"));
            // Every file in the record must be installed with exactly its recorded hash.
            foreach (var file in files) Assert.Equal(file.Value, Sha256(Path.Combine(Root, file.Key)));

            // An install over an existing one replaces its files.
            File.WriteAllText(Path.Combine(Root, "Ralbenex.Oracle.exe"), "changed");
            Assert.Equal(0, Run(Setup, "--install-current-user"));
            Assert.Equal(files["Ralbenex.Oracle.exe"], Sha256(Path.Combine(Root, "Ralbenex.Oracle.exe")));

            // A file in the identity folder, outside the install folder, must survive removal.
            var identity = Path.Combine(LocalData, "Ralbenex", "OraclePilot-v2", "identity");
            Directory.CreateDirectory(Path.GetDirectoryName(identity));
            File.WriteAllText(identity, "kept");
            // --cleanup waits for the given (here already exited) process, removes the app and then
            // reports it in a message box, which is closed once the folder is gone.
            int exited;
            // An exited process supplies a real process id that --cleanup can wait on without
            // delay.
            using (var gone = Start(Setup, "--verify-payload")) { gone.WaitForExit(); exited = gone.Id; }
            using (var cleanup = Start(Setup, "--cleanup " + exited))
            {
                // Polls every 100 ms, for up to 30 seconds, until the folder is gone or setup
                // exits; the kill then closes the message box that is still open.
                try { for (int i = 0; i < 300 && Directory.Exists(Root) && !cleanup.HasExited; i++) Thread.Sleep(100); }
                finally { if (!cleanup.HasExited) cleanup.Kill(); }
            }
            Assert.False(Directory.Exists(Root));
            Assert.Equal("kept", File.ReadAllText(identity));
        }
    }
}
