/*
 * Supports a desktop viewer on Windows: it copies screen pixels into a Graphics target, lays an
 * image out in a scrollable viewport and maps pointer positions into a fixed 0 to 65535 range. It
 * also decides which windows belong to this process and checks whether the session and input
 * desktop are interactive. UpdateDelivery fetches a release catalog and installer over HTTPS into
 * a cache folder. Every cached or fresh installer passes name, link, length and SHA-256 checks,
 * then gets an Internet-zone mark, before its path or stream is handed back. Publisher signature
 * checks run only when asked for.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using Ralbenex.Oracle.Transport;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Drawing;

namespace Ralbenex.Oracle.Windows
{
    /// <summary>
    /// Copies rectangles from a GDI device context into a Graphics surface, scaling when the source
    /// and destination sizes differ.
    /// </summary>
    public static class ScreenRaster
    {
        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr window);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr window, IntPtr dc);

        [DllImport("gdi32.dll")]
        private static extern bool BitBlt(IntPtr target, int x, int y, int width, int height,
            IntPtr source, int sourceX, int sourceY, uint operation);

        [DllImport("gdi32.dll")]
        private static extern bool StretchBlt(IntPtr target, int x, int y, int width, int height,
            IntPtr source, int sourceX, int sourceY, int sourceWidth, int sourceHeight, uint operation);

        [DllImport("gdi32.dll")]
        private static extern int SetStretchBltMode(IntPtr dc, int mode);

        [DllImport("gdi32.dll")]
        private static extern bool SetBrushOrgEx(IntPtr dc, int x, int y, out Point previous);

        public static void CopyScreen(Graphics target, Rectangle source, Rectangle destination)
        {
            // Passing a zero window gets a device context for the whole screen; the finally gives
            // it back even when the copy throws.
            IntPtr screen = GetDC(IntPtr.Zero);
            if (screen == IntPtr.Zero) throw new IOException("Screen capture unavailable.");
            try { Copy(target, screen, source, destination, true); }
            finally { ReleaseDC(IntPtr.Zero, screen); }
        }

        /// <summary>
        /// Rejects a null target, a zero source context, or any rectangle with zero or negative
        /// width or height before touching GDI. It borrows the target's HDC for the whole copy and
        /// releases it in the outer finally.
        /// </summary>
        public static void Copy(Graphics target, IntPtr sourceDc,
            Rectangle source, Rectangle destination, bool layered)
        {
            if (target == null || sourceDc == IntPtr.Zero ||
                source.Width < 1 || source.Height < 1 || destination.Width < 1 || destination.Height < 1)
                throw new ArgumentException("Invalid capture bounds.");
            IntPtr hdc = target.GetHdc();
            try {
                // The raster operation is a plain copy code, with one extra bit ORed in when
                // layered is true; CopyScreen always asks for it.
                uint operation = 0x00CC0020u | (layered ? 0x40000000u : 0u);
                bool copied;
                if (source.Size == destination.Size)
                    copied = BitBlt(hdc, destination.X, destination.Y, destination.Width, destination.Height,
                        sourceDc, source.X, source.Y, operation);
                else {
                    // Scaling changes the stretch mode and brush origin of the borrowed HDC, so
                    // both old values are kept and put back in the finally below. A zero mode or a
                    // failed origin call aborts before any pixels move.
                    int mode = SetStretchBltMode(hdc, 4);
                    Point previous;
                    if (mode == 0 || !SetBrushOrgEx(hdc, 0, 0, out previous))
                        throw new IOException("Screen scaling unavailable.");
                    try {
                        copied = StretchBlt(hdc, destination.X, destination.Y, destination.Width,
                            destination.Height, sourceDc, source.X, source.Y, source.Width, source.Height, operation);
                    } finally {
                        Point ignored;
                        SetBrushOrgEx(hdc, previous.X, previous.Y, out ignored);
                        SetStretchBltMode(hdc, mode);
                    }
                }
                // Both BitBlt and StretchBlt report failure only through their return value, so it
                // is turned into an IOException here.
                if (!copied) throw new IOException("Screen copy unavailable.");
            } finally {
                target.ReleaseHdc(hdc);
            }
        }
    }

    /// <summary>
    /// Downloads and checks installers into a cache folder. Cache files are named
    /// Oracle-{Version}-{32 hex}.exe, and every accepted file is rechecked against the release
    /// metadata each time it is opened.
    /// </summary>
    public static class UpdateDelivery
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct FileIdentity
        {
            public FileAttributes Attributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Modified;
            public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct TrustData
        {
            public uint Size;
            public IntPtr Policy, Client;
            public uint Ui, Revocation, Choice;
            public IntPtr File;
            public uint Action;
            public IntPtr State, Url;
            public uint Flags, Context;
            public IntPtr SignatureSettings;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct TrustFile
        {
            public uint Size;
            [MarshalAs(UnmanagedType.LPWStr)] public string Path;
            public IntPtr Handle, Subject;
        }
        /// <summary>
        /// Access, share and creation values for CreateFile. OpenReparsePoint makes CreateFile open
        /// a link itself rather than its target.
        /// </summary>
        private const uint GenericRead = 0x80000000, GenericWrite = 0x40000000;
        private const uint ShareRead = 0x00000001, OpenExisting = 3, OpenAlways = 4, OpenReparsePoint = 0x00200000;
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string path,
            uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(
            Microsoft.Win32.SafeHandles.SafeFileHandle handle, out FileIdentity identity);
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref TrustData data);

        /// <summary>
        /// Redirects are not followed, so any response but 200, including a redirect, fails the
        /// status checks in the callers.
        /// </summary>
        private static System.Net.HttpWebRequest Request(string url)
        {
            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            request.Method = "GET"; request.AllowAutoRedirect = false; request.Timeout = 15000;
            request.ReadWriteTimeout = 15000; request.UserAgent = "RalbenexOracle-Update/1"; return request;
        }
        public static string FetchCatalog()
        {
            // The catalog is capped at 131072 bytes, and the strict UTF8Encoding throws on invalid
            // byte sequences instead of replacing them.
            using (var response = (System.Net.HttpWebResponse)Request("https://downloads.example/downloads/windows/updates.json").GetResponse())
            {
                if (response.StatusCode != System.Net.HttpStatusCode.OK) throw new IOException("Release service unavailable.");
                using (var input = response.GetResponseStream()) using (var memory = new MemoryStream())
                { Copy(input, memory, 131072); return new UTF8Encoding(false, true).GetString(memory.ToArray()); }
            }
        }
        /// <summary>
        /// Counts bytes as they arrive and throws once the running total passes limit, before that
        /// chunk is written. With a 131072 limit, two full 65536-byte reads pass, and any further
        /// byte throws.
        /// </summary>
        private static void Copy(Stream input, Stream output, long limit)
        {
            var buffer = new byte[65536]; long total = 0L;
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            { total += read; if (total > limit) throw new InvalidDataException("Update exceeds the expected size."); output.Write(buffer, 0, read); }
        }
        /// <summary>
        /// Walks from the full path up to the drive root. A folder that is a reparse point fails,
        /// and folders that don't exist yet are skipped.
        /// </summary>
        public static void RequireNoLinks(string path)
        {
            for (var dir = new DirectoryInfo(Path.GetFullPath(path)); dir != null; dir = dir.Parent)
                if (dir.Exists && (dir.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked update folders are not supported.");
        }
        private static bool IsCacheFileName(string path, OracleRelease release)
        {
            // The 32-hex part matches Guid.ToString("N"), which Download uses for new names. The
            // version is escaped so that dots in it match only dots.
            return Regex.IsMatch(Path.GetFileName(path), "^Oracle-" + Regex.Escape(release.Version) + "-[a-f0-9]{32}\\.exe$");
        }
        public static string Download(OracleRelease release, string directory)
        {
            // The URL must be exactly the fixed download prefix plus the version, so the catalog
            // cannot point the download elsewhere.
            if (release == null || release.Url != "https://downloads.example/downloads/windows/Ralbenex.Oracle.Setup-"
                + release.Version + ".exe") throw new InvalidDataException("Unexpected update origin.");
            RequireNoLinks(directory); Directory.CreateDirectory(directory);
            // The wildcard pattern can match more than the cache names do, so the regex filters
            // again. A cached file that fails any check is skipped rather than deleted.
            foreach (var existing in Directory.GetFiles(directory, "Oracle-" + release.Version + "-*.exe"))
            {
                if (!IsCacheFileName(existing, release)) continue;
                try { using (var valid = OpenVerifiedInstaller(existing, release, false)) return existing; }
                catch (IOException) { } catch (InvalidDataException) { } catch (UnauthorizedAccessException) { }
            }
            // More than 32 files of any kind in the folder stops new downloads, so failed or stale
            // files cannot pile up without limit.
            if (Directory.GetFiles(directory).Length > 32)
                throw new IOException("Update cache needs local review before another download.");
            string path = Path.Combine(directory, "Oracle-" + release.Version + "-" + Guid.NewGuid().ToString("N") + ".exe");
            string partial = path + ".partial";
            try {
                using (var response = (System.Net.HttpWebResponse)Request(release.Url).GetResponse())
                {
                    // ContentLength is -1 when the server sends no length, which passes here; Copy
                    // still stops the body at release.Bytes.
                    if (response.StatusCode != System.Net.HttpStatusCode.OK || response.ContentLength > release.Bytes)
                        throw new IOException("Update response did not match release metadata.");
                    // The download goes to a new .partial file that is opened with CreateNew and
                    // no sharing. It is flushed to disk before it is read back for hashing.
                    using (var input = response.GetResponseStream()) using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    { Copy(input, output, release.Bytes); output.Flush(true); }
                }
                using (var downloaded = new FileStream(partial, FileMode.Open, FileAccess.Read, FileShare.Read)) VerifyBytes(downloaded, release);
                File.Move(partial, path);
                // Only after the move is the file reopened through OpenVerifiedInstaller, which
                // checks it again and writes the zone mark. If anything fails, both the partial
                // and the final file are removed and the error is rethrown.
                using (var valid = OpenVerifiedInstaller(path, release, false)) return path;
            } catch { if (File.Exists(partial)) File.Delete(partial); if (File.Exists(path)) File.Delete(path); throw; }
        }
        /// <summary>
        /// Returns an open read stream over a checked installer, and the caller owns and must
        /// dispose it. Other processes may read while it is held, but the read-only share stops
        /// them from writing to it.
        /// </summary>
        public static FileStream OpenVerifiedInstaller(string path, OracleRelease release, bool requirePublisher)
        {
            string fullPath = Path.GetFullPath(path);
            if (release == null || !IsCacheFileName(fullPath, release)) throw new InvalidDataException("Unexpected update cache file.");
            RequireNoLinks(Path.GetDirectoryName(fullPath));
            var handle = CreateFile(fullPath, GenericRead, ShareRead, IntPtr.Zero, OpenExisting, OpenReparsePoint, IntPtr.Zero);
            FileStream stream = null;
            try {
                FileIdentity identity;
                if (handle.IsInvalid || !GetFileInformationByHandle(handle, out identity))
                    throw new IOException("The cached update could not be opened.");
                // A directory, a reparse point, or a file with more than one hard link is refused,
                // so the checked bytes are those of this one name.
                if ((identity.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0 || identity.Links != 1)
                    throw new InvalidDataException("Linked update files are not supported.");
                // The FileStream takes over the handle, so on failure only the stream is disposed
                // if it exists, and otherwise the bare handle is.
                stream = new FileStream(handle, FileAccess.Read); VerifyBytes(stream, release); MarkDownloaded(fullPath);
                if (requirePublisher) VerifyPublisher(fullPath, release);
                return stream;
            } catch { if (stream != null) stream.Dispose(); else handle.Dispose(); throw; }
        }
        /// <summary>
        /// Makes sure the file's Zone.Identifier stream says ZoneId 3 or 4, creating the stream if
        /// it is missing. Any other content is replaced with a ZoneId=3 block.
        /// </summary>
        private static void MarkDownloaded(string path)
        {
            // Share mode 0 keeps others out of the stream while it is read and rewritten.
            using (var identifier = CreateFile(path + ":Zone.Identifier", GenericRead | GenericWrite, 0, IntPtr.Zero, OpenAlways, OpenReparsePoint, IntPtr.Zero))
            {
                if (identifier.IsInvalid) throw new IOException("Windows could not mark the downloaded update.");
                using (var stream = new FileStream(identifier, FileAccess.ReadWrite))
                {
                    if (stream.Length > 4096) throw new IOException("Windows download metadata is invalid.");
                    string existing;
                    using (var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, true)) existing = reader.ReadToEnd();
                    // Splitting on newline leaves a trailing carriage return on each line, and
                    // Trim removes it. So "[ZoneTransfer]\r\nZoneId=4\r\n" yields ZoneId "4" and
                    // the file is left unchanged.
                    string[] lines = existing.Split('\n');
                    if (lines.Length > 1 && lines[0].Trim().Equals("[ZoneTransfer]", StringComparison.OrdinalIgnoreCase))
                    {
                        string zoneId = null;
                        for (int index = 1; index < lines.Length; index++)
                        {
                            string line = lines[index].Trim();
                            // Only the first section is read; the next header ends the search, and
                            // a second ZoneId inside that section is an error.
                            if (line.StartsWith("[", StringComparison.Ordinal)) break;
                            if (!line.StartsWith("ZoneId=", StringComparison.OrdinalIgnoreCase)) continue;
                            if (zoneId != null) throw new IOException("Windows download metadata has multiple zones.");
                            zoneId = line.Substring(7).Trim();
                        }
                        if (zoneId == "3" || zoneId == "4") return;
                    }
                    byte[] marker = Encoding.ASCII.GetBytes("[ZoneTransfer]\r\nZoneId=3\r\n");
                    // SetLength cuts off any longer old content after the marker is written at the
                    // start.
                    stream.Position = 0; stream.Write(marker, 0, marker.Length); stream.SetLength(marker.Length); stream.Flush(true);
                }
            }
        }
        public static void VerifyBytes(Stream stream, OracleRelease release)
        {
            if (stream.Length != release.Bytes) throw new InvalidDataException("Update length mismatch.");
            // The hash is rehashed from position 0 and compared as lowercase hex without dashes,
            // so the catalog's Sha256 must be in that form. The stream is left at its end.
            using (var digest = SHA256.Create()) { stream.Position = 0; string actual = BitConverter.ToString(digest.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); if (actual != release.Sha256) throw new InvalidDataException("Update hash mismatch."); }
        }
        /// <summary>
        /// Needs the catalog's PublisherSigned flag, a match between the signing certificate's
        /// SHA-256 and the catalog value, and a zero result from WinVerifyTrust.
        /// </summary>
        public static void VerifyPublisher(string path, OracleRelease release)
        {
            if (!release.PublisherSigned) throw new InvalidDataException("This preview is not eligible for automatic installation. Publisher signing is pending.");
            using (var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path)))
            using (var digest = SHA256.Create())
            {
                // Unlike VerifyBytes, this hex is left uppercase, so PublisherCertificateSha256
                // must be uppercase to match.
                string thumbprint = BitConverter.ToString(digest.ComputeHash(certificate.RawData)).Replace("-", "");
                if (thumbprint != release.PublisherCertificateSha256) throw new InvalidDataException("Update publisher does not match the signed release catalog.");
            }
            var file = new TrustFile { Size = (uint)Marshal.SizeOf(typeof(TrustFile)), Path = path };
            // TrustFile is marshalled into unmanaged memory, because TrustData holds only a
            // pointer to it. DestroyStructure frees the marshalled path string before the block
            // itself is freed.
            IntPtr filePointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustFile)));
            Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            var data = new TrustData { Size = (uint)Marshal.SizeOf(typeof(TrustData)), Ui = 2, Revocation = 1, Choice = 1,
                File = filePointer, Action = 1, Flags = 0x80 };
            try {
                Marshal.StructureToPtr(file, filePointer, false);
                if (WinVerifyTrust(new IntPtr(-1), ref action, ref data) != 0) throw new InvalidDataException("Windows could not verify the update publisher.");
            } finally { data.Action = 2; WinVerifyTrust(new IntPtr(-1), ref action, ref data); Marshal.DestroyStructure(filePointer, typeof(TrustFile)); Marshal.FreeHGlobal(filePointer); }
        }
    }

    /// <summary>
    /// Resolves a colour set for the viewer toolbar from an appearance of "light" or "dark" and a
    /// palette name.
    /// </summary>
    public sealed class ViewerAppearance
    {
        public Color Toolbar, Button, Text, Muted, Border, Accent, Danger;
        public static ViewerAppearance Create(string appearance, string palette)
        {
            // "system" or any other unresolved value is refused; the caller must settle light or
            // dark first.
            if (appearance != "light" && appearance != "dark")
                throw new ArgumentException("Choose a resolved light or dark appearance.");
            string accentOnLight, accentOnDark;
            switch (palette) {
            case "original": accentOnLight = "#b44306"; accentOnDark = "#ffb17e"; break;
            case "ocean": accentOnLight = "#087b85"; accentOnDark = "#6cdbdf"; break;
            case "forest": accentOnLight = "#2a753f"; accentOnDark = "#9edbb0"; break;
            case "plum": accentOnLight = "#8550b2"; accentOnDark = "#d5b3f2"; break;
            case "graphite": accentOnLight = "#5d6572"; accentOnDark = "#e5bd86"; break;
            // "black" takes the same accents as "original" but gets the neutral grey base colours
            // below, while every other palette shares the blue-tinted base.
            case "black": accentOnLight = "#b44306"; accentOnDark = "#ffb17e"; break;
            default: throw new ArgumentException("Choose a supported color palette.");
            }
            bool dark = appearance == "dark";
            if (palette == "black") return new ViewerAppearance {
                Toolbar = ColorTranslator.FromHtml(dark ? "#090909" : "#fafafa"),
                Button = ColorTranslator.FromHtml(dark ? "#272727" : "#f4f4f4"),
                Text = ColorTranslator.FromHtml(dark ? "#f2f2f2" : "#191919"),
                Muted = ColorTranslator.FromHtml(dark ? "#bcbcbc" : "#595959"),
                Border = ColorTranslator.FromHtml(dark ? "#6c6c6c" : "#777777"),
                Accent = ColorTranslator.FromHtml(dark ? accentOnDark : accentOnLight),
                Danger = ColorTranslator.FromHtml(dark ? "#ffb4ab" : "#a12622"),
            };
            return new ViewerAppearance {
                Toolbar = ColorTranslator.FromHtml(dark ? "#142337" : "#fff9f1"),
                Button = ColorTranslator.FromHtml(dark ? "#20334c" : "#f1f4f8"),
                Text = ColorTranslator.FromHtml(dark ? "#edf2fa" : "#102b50"),
                Muted = ColorTranslator.FromHtml(dark ? "#b6c5d9" : "#52647b"),
                Border = ColorTranslator.FromHtml(dark ? "#526078" : "#aebdce"),
                Accent = ColorTranslator.FromHtml(dark ? accentOnDark : accentOnLight),
                Danger = ColorTranslator.FromHtml(dark ? "#ffb4ab" : "#a12622"),
            };
        }
    }

    public static class ViewerGeometry
    {
        /// <summary>
        /// Places the image in the viewport. A zoom of 0 fits the whole image, and any other zoom
        /// is a percentage. An axis that fits is centred; an axis that overflows takes the scroll
        /// value as a non-positive offset, clamped so no gap shows past the far edge.
        /// </summary>
        public static RectangleF ImageBounds(Size viewport, Size image, int zoom, Point scroll)
        {
            ViewerZoom.Validate(zoom);
            if (viewport.Width <= 0 || viewport.Height <= 0 || image.Width <= 0 || image.Height <= 0)
                return RectangleF.Empty;
            if (image.Width > 3840 || image.Height > 2160) throw new ArgumentOutOfRangeException("image");
            // For a viewport of 800x600 and an image of 1920x1080 at zoom 0, the scale is
            // min(0.4167, 0.5556), so the image is 800x450 with left 0 and top 75.
            double scale = zoom == 0
                ? Math.Min(viewport.Width / (double)image.Width, viewport.Height / (double)image.Height)
                : zoom / 100.0;
            var width = (float)(image.Width * scale); var height = (float)(image.Height * scale);
            // At zoom 200 the same image is 3840 wide, so left is clamped between -3040 and 0. A
            // positive scroll.X gives 0.
            var left = width <= viewport.Width ? (viewport.Width - width) / 2f : Math.Max(viewport.Width - width, Math.Min(0, scroll.X));
            var top = height <= viewport.Height ? (viewport.Height - height) / 2f : Math.Max(viewport.Height - height, Math.Min(0, scroll.Y));
            return new RectangleF(left, top, width, height);
        }

        /// <summary>
        /// Fit mode needs no scroll area, so it returns Size.Empty. Otherwise each side is rounded
        /// up; for example, 1921 at zoom 50 gives 961.
        /// </summary>
        public static Size VirtualSize(Size image, int zoom)
        {
            ViewerZoom.Validate(zoom);
            if (zoom == 0 || image.Width < 1 || image.Height < 1) return Size.Empty;
            if (image.Width > 3840 || image.Height > 2160) throw new ArgumentOutOfRangeException("image");
            return new Size((int)Math.Ceiling(image.Width * zoom / 100.0), (int)Math.Ceiling(image.Height * zoom / 100.0));
        }

        /// <summary>
        /// Maps a viewport point into 0 to 65535 across the drawn image, and returns false for
        /// points outside the viewport or the image. The right and bottom edges fall outside.
        /// </summary>
        public static bool TryNormalize(Point location, Size viewport, Size image, int zoom, Point scroll, out Point normalized)
        {
            normalized = Point.Empty;
            if (location.X < 0 || location.Y < 0 || location.X >= viewport.Width || location.Y >= viewport.Height) return false;
            var bounds = ImageBounds(viewport, image, zoom, scroll);
            if (bounds.Width <= 0 || bounds.Height <= 0 || !bounds.Contains(location)) return false;
            // Using the 800-wide fit above, x = 400 gives 32767.5. Math.Round rounds halves to
            // even, so that becomes 32768.
            normalized = new Point((int)Math.Round((location.X - bounds.Left) / bounds.Width * 65535f),
                (int)Math.Round((location.Y - bounds.Top) / bounds.Height * 65535f));
            return true;
        }
    }

    /// <summary>
    /// Converts toolbar layout units into pixels at a given DPI, with 96 DPI as one pixel per unit.
    /// </summary>
    public sealed class ViewerToolbarMetrics
    {
        private readonly float scale;
        public ViewerToolbarMetrics(float dpi)
        {
            if (float.IsNaN(dpi) || float.IsInfinity(dpi) || dpi < 48f || dpi > 768f)
                throw new ArgumentOutOfRangeException("dpi");
            scale = dpi / 96f;
        }
        /// <summary>
        /// Rounding is to even on halves; at 144 DPI the scale is 1.5, so 15 units become 22 and 3
        /// units become 4.
        /// </summary>
        public int Pixels(int units) { return (int)Math.Round(units * scale); }
        public Rectangle Caption(Size size)
        { return new Rectangle(Pixels(10), Pixels(3), Math.Max(1, size.Width - Pixels(32)), Pixels(15)); }
        public Rectangle Value(Size size, bool labeled)
        { return new Rectangle(Pixels(10), labeled ? Pixels(19) : 0, Math.Max(1, size.Width - Pixels(labeled ? 34 : 20)), labeled ? Pixels(18) : size.Height); }
    }

    /// <summary>
    /// Decides whether a window must be left alone because it belongs to this process.
    /// </summary>
    public static class WindowOwnership
    {
        public static bool Protected(IntPtr window, uint ownPid,
            Func<IntPtr, uint> process, Func<IntPtr, uint, IntPtr> ancestor)
        {
            // It fails closed: a zero window, a zero own PID, or a window whose process comes back
            // as 0 is treated as protected.
            if (window == IntPtr.Zero || ownPid == 0) return true;
            var target = process(window);
            if (target == 0 || target == ownPid) return true;
            // It checks the two ancestor kinds 2 and 3 from the supplied lookup, so a window
            // counts as protected when either ancestor belongs to this process.
            foreach (uint flag in new[] { 2u, 3u })
            {
                var owner = ancestor(window, flag);
                if (owner != IntPtr.Zero && process(owner) == ownPid) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Tracks whether this process's session is interactive, and whether input is going to the
    /// normal user desktop.
    /// </summary>
    public static class WindowsSessionMonitor
    {
        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSRegisterSessionNotification(IntPtr window, int flags);
        [DllImport("wtsapi32.dll")]
        private static extern bool WTSUnRegisterSessionNotification(IntPtr window);
        [DllImport("user32.dll")]
        private static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
        [DllImport("user32.dll")]
        private static extern bool CloseDesktop(IntPtr desktop);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetUserObjectInformation(IntPtr handle, int index, StringBuilder value, int bytes, out int needed);
        /// <summary>
        /// The boundary is built once from the session ID the process started in.
        /// </summary>
        public static readonly WindowsSessionBoundary Boundary = new WindowsSessionBoundary(Process.GetCurrentProcess().SessionId);
        public static bool Register(IntPtr window) { return WTSRegisterSessionNotification(window, 0); }
        public static void Unregister(IntPtr window) { WTSUnRegisterSessionNotification(window); }
        public static void RequireInteractive()
        {
            // A locked or disconnected session pauses the host (a protected desktop) rather than ending it.
            if (!Boundary.Interactive)
                throw new DesktopFailureException(DesktopFailureCode.ProtectedDesktop, 0);
        }
        public static bool OnInteractiveDesktop()
        {
            if (!Boundary.Interactive || !Environment.UserInteractive) return false;
            // The input desktop is opened with read access only and closed in the finally. If it
            // can't be opened, as can happen while another desktop has input, the result is false.
            IntPtr desktop = OpenInputDesktop(0, false, 0x0001);
            if (desktop == IntPtr.Zero) return false;
            try {
                var name = new StringBuilder(256);
                int needed;
                // The buffer size is given in bytes, so the UTF-16 capacity is doubled. Only the
                // desktop named "Default" counts as interactive.
                return GetUserObjectInformation(desktop, 2, name, name.Capacity * 2, out needed)
                    && name.ToString() == "Default";
            } finally { CloseDesktop(desktop); }
        }
    }

    public static class UpdateTrust
    {
        /// <summary>
        /// RSA public key stored as XML with Base64 modulus and exponent elements, the form that
        /// RSA.FromXmlString reads.
        /// </summary>
        public const string PublicKey = "<RSAKeyValue><Modulus>"
            + "w/lGhNgs/NmnFgd7EZMa5NhnNLzx0T5PRmZLAbnI2U6zLxtPJx/QDft8RIL5rmHzeMlt3MAi2vA05hTr"
            + "qvaP+LyG+lds0RLBtPzhohF9g+H0LEgMvDqcC4JDT0PInqrrxrOY2L+8U+gZ+rRsTgQTIzzIMaXxWOEc"
            + "J9Ggwd0inKp99I+1FqjNhG0DuUc0HKesUzNtu9acZb6vXOZGDUqLDL2pfgQR/ZziprNvlBqdI6YERfCa"
            + "pMVm6H7FGJL8ByPJLbCqWM/I5o1c3yWpD9Aq0+MtP29YwGdkEiSeizCOnfUJLp7unC8bu+fGrCBL4CrwD"
            + "zKMWt5cSxb/3HV0bJrbzVVRb2KhCTPxF4Hyy6TKkzP7vwmsb7y0bUBw5GG4iH6hX6qY5O5ugC5HTaKcT"
            + "WM4vqCgO8rOXRHgIjamVUqiXbJGkgWFZ2hRC1XmX0cSGyrzbSGcjTSTT4ER0EQO46jMdkKogBW3hVtrU"
            + "zeqDvKPkP7ZwqsEWq4Z+KBL/uC7vefR</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
