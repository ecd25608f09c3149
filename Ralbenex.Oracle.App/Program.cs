/*
 * Runs one Windows Forms desktop window per user, or, given "--device-info" and an output path,
 * writes a text report on the stored certificate identity and exits. A second launch sets a named
 * event and quits. The running instance watches that event on a thread-pool wait and passes each
 * restore request to the window's UI thread. The mutex and event share a name built from the
 * current user's SID, and both are cleaned up after the message loop ends or startup fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Ralbenex.Oracle.Transport;
using Ralbenex.Oracle.Windows;

namespace Ralbenex.Oracle.App
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] arguments)
        {
            // The report needs exactly two arguments; any other nonzero count exits silently at
            // the check below.
            if (arguments.Length == 2 && arguments[0] == "--device-info")
            {
                using (var identity = Identity.LoadOrCreate(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralbenex", "OraclePilot-v2")))
                {
                    var lines = new List<string>();
                    lines.Add("Ralbenex Oracle 0.26.4 development device readiness");
                    lines.Add("Certificate SHA-256: " + Identity.Fingerprint(identity));
                    // Only the public key object is disposed here; the certificate itself is
                    // disposed by the outer using block.
                    using (var publicKey = identity.GetRSAPublicKey()) lines.Add("RSA key bits: " + publicKey.KeySize);
                    lines.Add("Public certificate DER Base64: " + Convert.ToBase64String(identity.Export(X509ContentType.Cert)));
                    lines.Add("No listener, capture or input started.");
                    // A relative path is resolved against the current directory, and an existing
                    // file is overwritten.
                    File.WriteAllLines(Path.GetFullPath(arguments[1]), lines.ToArray());
                }
                return;
            }
            if (arguments.Length != 0) return;

            // "Local\\" limits both names to the current session, and the SID keeps each user's
            // instance separate.
            var instanceName = "Local\\RalbenexOracle-" + WindowsIdentity.GetCurrent().User.Value;
            bool firstInstance;
            using (var singleInstance = new Mutex(true, instanceName, out firstInstance))
            {
                if (!firstInstance)
                {
                    try
                    {
                        // If the first instance has not created the event yet, opening throws and
                        // this launch exits without restoring anything.
                        using (var restore = EventWaitHandle.OpenExisting(instanceName + "-show"))
                            restore.Set();
                    }
                    catch (WaitHandleCannotBeOpenedException)
                    {
                    }
                    return;
                }

                // Auto-reset means each Set from a later launch wakes the registered wait exactly
                // once.
                using (var showRequest = new EventWaitHandle(false, EventResetMode.AutoReset, instanceName + "-show"))
                {
                    RegisteredWaitHandle restoreRegistration = null;
                    try
                    {
                        try
                        {
                            DesktopAdapter.SetProcessDPIAware();
                            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                            Application.EnableVisualStyles();
                            Application.SetCompatibleTextRenderingDefault(false);
                            var window = new DesktopWindow();
                            // An exception on the UI thread goes to FailClosed with the window's
                            // stop and report actions, and process exit code 1 as the final step.
                            Application.ThreadException += delegate
                            {
                                UiFailurePolicy.FailClosed(window.StopAfterInterfaceFailure, window.ReportInterfaceFailure, delegate { Environment.Exit(1); });
                            };
                            // Passing false for executeOnlyOnce keeps the wait registered, so
                            // repeated launches each trigger a restore.
                            restoreRegistration = ThreadPool.RegisterWaitForSingleObject(showRequest, delegate
                            {
                                try
                                {
                                    // BeginInvoke throws InvalidOperationException when the window
                                    // has no handle, and that request is then dropped.
                                    window.BeginInvoke(new Action(delegate { if (!window.IsDisposed) window.RestoreMainWindow(); }));
                                }
                                catch (InvalidOperationException)
                                {
                                }
                            }, null, Timeout.Infinite, false);
                            Application.Run(window);
                        }
                        catch
                        {
                            // Any failure while building or running the window ends here after the
                            // prompt.
                            MessageBox.Show("Oracle could not load its protected settings or desktop components. Keep your identity files intact and check that the full app package was extracted together.", "Oracle startup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    finally
                    {
                        // The wait is unregistered before the using block disposes the event, and
                        // the mutex is released on the thread that took it at creation.
                        if (restoreRegistration != null) restoreRegistration.Unregister(null);
                        singleInstance.ReleaseMutex();
                    }
                }
            }
        }
    }
}
