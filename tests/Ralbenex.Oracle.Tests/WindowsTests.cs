using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using Ralbenex.Oracle.Transport;
using Ralbenex.Oracle.Windows;
using Xunit;

namespace Ralbenex.Oracle.Tests
{
    /// <summary>The speech stand-in's phrases file is the process's (ORACLE_SPEECH_PHRASES), as the window's voice tests use it.</summary>
    [Collection("Windows session")]
    public sealed class WindowsTests : IDisposable
    {
        private readonly string directory = Path.Combine(Path.GetTempPath(), "oracle-windows-" + Guid.NewGuid().ToString("N"));
        private static readonly string Pin = new string('A', 64);

        public void Dispose() { if (Directory.Exists(directory)) Directory.Delete(directory, true); }

        [Fact]
        public void DeviceSettingsAreSavedAndAFailedSaveKeepsTheOldValues()
        {
            var store = new DeviceStore(directory);
            var settings = store.Load();
            settings.Devices.Add(new TrustedDevice { Name = "Office", Pin = Pin });
            settings.Gateway = "https://gateway.remote-desk.example/";
            settings.SharedDisplayIds = new[] { "2" };
            settings.DisplayQuality = (int)DisplayQuality.High;
            store.Save(settings);

            settings.Devices.Add(new TrustedDevice { Name = "Broken", Pin = "not a pin" });
            settings.Gateway = "https://elsewhere.example/";
            Assert.ThrowsAny<Exception>(() => store.Save(settings));

            var saved = new DeviceStore(directory).Load();
            Assert.Equal("Office", saved.Devices.Single().Name);
            Assert.Equal("https://gateway.remote-desk.example/", saved.Gateway);
            Assert.Equal(new[] { "2" }, saved.SharedDisplayIds);
            Assert.Equal((int)DisplayQuality.High, saved.DisplayQuality);
        }

        [Fact]
        public void AccountLinkIsBoundToThisDevice()
        {
            var store = new NativeAccountStore(directory, Pin);
            Assert.Null(store.Load());
            var grant = new NativeAccountGrant { Version = 1, Fingerprint = Pin, Grant = new string('a', 64), Email = "owner@example.com", ExpiresAt = 1 };
            store.Save(grant);
            Assert.Equal("owner@example.com", new NativeAccountStore(directory, Pin).Load().Email);
            // A store of another device refuses the saved link; clearing removes it.
            Assert.Throws<InvalidDataException>(() => new NativeAccountStore(directory, new string('B', 64)).Load());
            store.Clear();
            Assert.Null(store.Load());
        }

        [Fact]
        public void SharedScreensAreNumberedAndUnknownScreensRefused()
        {
            var displays = DesktopAdapter.AvailableDisplays();
            Assert.NotEmpty(displays);
            Assert.Equal(displays.Length, displays.Select(d => d.Id).Distinct().Count());
            using (var desktop = new DesktopAdapter(new[] { displays[0].Id }))
            {
                var shared = Assert.Single(desktop.SharedDisplays);
                Assert.Equal(1, shared.Id);
                Assert.Equal(displays[0].Bounds.Size, new Size(shared.Width, shared.Height));
                Assert.Throws<ArgumentOutOfRangeException>(() => desktop.SelectDisplay(2));
            }
            Assert.Throws<InvalidOperationException>(() => new DesktopAdapter(new[] { "missing" }));
        }

        [Fact]
        public void JpegBoundsAcceptsFramesAndRefusesDamagedOrOversizedOnes()
        {
            byte[] jpeg;
            using (var image = new Bitmap(64, 32)) jpeg = ScreenJpeg.Encode(image, 80, 65536);
            JpegBounds.Validate(jpeg);
            Assert.Throws<InvalidDataException>(() => JpegBounds.Validate(jpeg.Take(jpeg.Length - 1).ToArray()));
            // The frame header gives height then width; 3841 is wider than any frame.
            int sof = Enumerable.Range(2, jpeg.Length - 3).First(i => jpeg[i] == 0xFF && jpeg[i + 1] == 0xC0);
            var wide = (byte[])jpeg.Clone(); wide[sof + 7] = 0x0F; wide[sof + 8] = 0x01;
            Assert.Throws<InvalidDataException>(() => JpegBounds.Validate(wide));
        }

        [Fact]
        public void PreparedFileThatChangedOnDiskIsRefused()
        {
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "report.txt");
            File.WriteAllText(path, "first");
            var written = File.GetLastWriteTimeUtc(path);
            var prepared = LocalFileSelection.Choose(path);
            Assert.Equal(Path.GetFullPath(path), prepared.ConfirmUnchanged());
            // Same length and write time, other bytes.
            File.WriteAllText(path, "fir5t");
            File.SetLastWriteTimeUtc(path, written);
            Assert.Throws<InvalidOperationException>(() => prepared.ConfirmUnchanged());
        }

        [Fact]
        public void SpokenCommandsBecomeVoiceInputUntilStopListening()
        {
            Directory.CreateDirectory(directory);
            var phrases = Path.Combine(directory, "phrases.txt");
            File.WriteAllLines(phrases, new[] { "open the pod bay doors", "scroll down", "stop listening", "enter" });
            Environment.SetEnvironmentVariable("ORACLE_SPEECH_PHRASES", phrases);
            var heard = new System.Collections.Concurrent.BlockingCollection<string>();
            using (var speech = new LocalSpeech())
            {
                var language = LocalSpeech.Languages().First().Id;
                speech.Start("commands", language, input => heard.Add(input.Action.ToString()), () => heard.Add("finished"), () => heard.Add("completed"), () => heard.Add("failed"));
                string first = null, second = null;
                Assert.True(heard.TryTake(out first, 10000) && heard.TryTake(out second, 10000));
                Assert.Equal(new[] { "ScrollDown", "finished" }, new[] { first, second });
                speech.Stop();
            }
        }

        [DllImport("libwin32stand.so")]
        private static extern bool GetCursorPos(out Point point);

        [Fact]
        public void HostEngineCapturesAndAppliesInputOnTheDesktop()
        {
            var display = DesktopAdapter.AvailableDisplays()[0];
            using (var host = new HostEngine(TestIdentities.Host, TestIdentities.ControllerPin, new DesktopAdapter(new[] { display.Id }), (peer, scope, token) => true, message => { }, null))
            using (var controller = new ControllerClient())
            {
                controller.Connect(IPAddress.Loopback, host.Start(IPAddress.Loopback, 0), TestIdentities.Controller, TestIdentities.HostPin);
                JpegBounds.Validate(controller.Poll());
                controller.RequestControl();
                controller.SendInput(InputAction.Move, 65535, 0);
                Point cursor;
                Assert.True(GetCursorPos(out cursor));
                Assert.Equal(new Point(display.Bounds.Right - 1, display.Bounds.Top), cursor);
            }
        }
    }
}
