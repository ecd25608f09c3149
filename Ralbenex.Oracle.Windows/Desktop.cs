/*
 * Lets a host session see and drive the Windows desktop, and checks screen frames on the receiving
 * side. DesktopAdapter resolves the shared screen ids once, at construction. Capture and Apply
 * each copy the selection under the lock and then run the slow steps outside it: they check that
 * the input desktop is the normal one, then rebuild the area with Area, which throws if any shared
 * screen moved or went away. Both DesktopAdapter and LocalVoiceTarget send input through their own
 * InputInjector, which records held keys and buttons so ReleaseAll can let them go. Clipboard work
 * runs on an STA thread, and JpegBounds checks each received frame before it is shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Ralbenex.Oracle.Transport;

namespace Ralbenex.Oracle.Windows
{
    /// <summary>A local screen as Windows reports it; Id stays the same across runs.</summary>
    public sealed class LocalDisplay
    {
        /// <summary>
        /// Internal, so code outside this assembly gets displays from AvailableDisplays and cannot
        /// choose its own ids or bounds.
        /// </summary>
        internal LocalDisplay(string id, string label, Rectangle bounds) { Id = id; Label = label; Bounds = bounds; }
        public string Id { get; private set; }
        public string Label { get; private set; }
        public Rectangle Bounds { get; private set; }
    }

    /// <summary>
    /// The Windows desktop of a host session: captures the selected shared screen as JPEG and
    /// applies verified keyboard and mouse input there. Only screens named at construction are
    /// ever captured or touched.
    /// </summary>
    public sealed class DesktopAdapter : IDesktopAdapter, IDisplayDesktopAdapter, IClipboardDesktopAdapter, IQualityDesktopAdapter, IDesktopTimingAdapter
    {
        /// <summary>
        /// The entry point is renamed so the public static SetProcessDPIAware wrapper below can
        /// keep the plain name.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")]
        private static extern bool NativeSetProcessDPIAware();
        /// <summary>
        /// The handle is released with CloseDesktop in the finally block of RequireInputDesktop.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
        [DllImport("user32.dll")]
        private static extern bool CloseDesktop(IntPtr desktop);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetUserObjectInformation(IntPtr handle, int index, System.Text.StringBuilder value, int bytes, out int needed);

        /// <summary>
        /// Guards selection, quality, the timing counters and disposed. Capture and Apply copy what
        /// they need under it and release it before any native call.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// shared[i] is the screen that SharedDisplays announces as id i+1. Its Bounds are fixed at
        /// construction, and Area compares each later reading against them.
        /// </summary>
        private readonly LocalDisplay[] shared;
        private readonly InputInjector input = new InputInjector();
        /// <summary>
        /// 0 means every shared screen; 1..n picks shared[id-1]. A new adapter starts on the first
        /// shared screen.
        /// </summary>
        private int selection = 1;
        private DisplayQuality quality = DisplayQuality.Balanced;
        /// <summary>
        /// Counted in Stopwatch ticks and turned into milliseconds only by TimingSummary.
        /// </summary>
        private long frames, captureTicks, slowestTicks;
        private bool disposed;

        public DesktopAdapter(string[] sharedIds)
        {
            var displays = AvailableDisplays();
            // Every shared id must name an attached screen; ids run 1..n in the given order.
            shared = DesktopBridgePolicy.DisplayIds(sharedIds).Select(id => displays.FirstOrDefault(d => d.Id == id)
                ?? throw new InvalidOperationException("A shared screen is no longer attached. Choose the shared screens again.")).ToArray();
            // Wire ids are list positions, not Windows display numbers. Width and Height are the
            // physical pixel size at construction.
            SharedDisplays = shared.Select((d, i) => new SharedDisplay { Id = (byte)(i + 1), Label = d.Label, Width = d.Bounds.Width, Height = d.Bounds.Height }).ToArray();
        }

        /// <summary>Must run before any window exists, so coordinates are physical pixels.</summary>
        public static void SetProcessDPIAware()
        {
            // The API returns false on failure. The process is stopped here so it never runs with
            // scaled coordinates.
            if (!NativeSetProcessDPIAware()) throw new InvalidOperationException("Windows display scaling could not be set for Oracle.");
        }

        /// <summary>
        /// Ids are the Windows display number (\\.\DISPLAY2 gives "2"); a screen without a number,
        /// or one whose number repeats, gets its position in the list.
        /// </summary>
        public static LocalDisplay[] AvailableDisplays()
        {
            var screens = Screen.AllScreens;
            var result = new List<LocalDisplay>();
            // At most 16 screens are listed; any beyond that cannot be shared.
            for (int index = 0; index < screens.Length && index < 16; index++)
            {
                var name = screens[index].DeviceName ?? "";
                // Walks back over trailing digits, so "\\.\DISPLAY12" leaves start before "12".
                int start = name.Length;
                while (start > 0 && char.IsDigit(name[start - 1])) start--;
                var id = name.Substring(start);
                // Example: two screens whose names both end in "1" give "1" for the first, and the
                // second falls back to its position, "2".
                if (id.Length == 0 || id.Length > 9 || result.Any(d => d.Id == id)) id = (index + 1).ToString(CultureInfo.InvariantCulture);
                result.Add(new LocalDisplay(id, "Display " + id + (screens[index].Primary ? " (main)" : ""), screens[index].Bounds));
            }
            return result.ToArray();
        }

        public SharedDisplay[] SharedDisplays { get; private set; }

        /// <summary>0 selects every shared screen at once; 1..n one of them.</summary>
        public void SelectDisplay(int id)
        {
            if (id < 0 || id > shared.Length) throw new ArgumentOutOfRangeException("id");
            lock (gate) selection = id;
        }

        public void SetDisplayQuality(DisplayQuality value)
        {
            // The returned profile is discarded. The call runs before the store, so if it throws
            // for value the previous quality stays.
            DisplayProfile.For(value);
            lock (gate) quality = value;
        }

        /// <summary>
        /// Reads selection without locking; every caller already holds gate.
        /// </summary>
        private LocalDisplay[] Selected { get { return selection == 0 ? shared : new[] { shared[selection - 1] }; } }

        /// <summary>
        /// A shared screen that moved, resized or went away ends the session: its old area may
        /// now show a screen that was never shared.
        /// </summary>
        private static Rectangle Area(LocalDisplay[] displays)
        {
            // The screens are read fresh on every call. A match needs both the same Id and the
            // exact same Bounds as at construction.
            var attached = AvailableDisplays();
            if (displays.Any(d => !attached.Any(a => a.Id == d.Id && a.Bounds == d.Bounds))) throw new DesktopFailureException(DesktopFailureCode.DisplayChanged, 0);
            // Example: screens at (0,0,1920,1080) and (1920,0,1280,1024) give the area
            // (0,0,3200,1080).
            var area = displays[0].Bounds;
            foreach (var display in displays) area = Rectangle.Union(area, display.Bounds);
            return area;
        }

        /// <summary>
        /// The secure desktop (UAC, sign-in) cannot be opened: access denied (5) pauses the session
        /// instead of ending it. Another named input desktop is protected too.
        /// </summary>
        private static void RequireInputDesktop()
        {
            WindowsSessionMonitor.RequireInteractive();
            // Access 0x0001 is DESKTOP_READOBJECTS, just enough to read the desktop's name below.
            IntPtr desktop = OpenInputDesktop(0, false, 0x0001);
            if (desktop == IntPtr.Zero) throw new DesktopFailureException(DesktopFailureCode.DesktopUnavailable, Marshal.GetLastWin32Error());
            try {
                var name = new System.Text.StringBuilder(256);
                int needed;
                // Index 2 is UOI_NAME. The size is given in bytes, two per UTF-16 character of the
                // builder.
                if (!GetUserObjectInformation(desktop, 2, name, name.Capacity * 2, out needed))
                    throw new DesktopFailureException(DesktopFailureCode.DesktopUnavailable, Marshal.GetLastWin32Error());
                // Only the desktop named "Default" counts as a normal user desktop; any other name
                // is refused as protected.
                if (name.ToString() != "Default") throw new DesktopFailureException(DesktopFailureCode.ProtectedDesktop, 0);
            } finally { CloseDesktop(desktop); }
        }

        /// <summary>
        /// Scales the selection down (never up) to fit the quality profile and encodes it as JPEG
        /// within JpegBounds. With every screen selected, gaps between screens stay black.
        /// </summary>
        public byte[] Capture()
        {
            LocalDisplay[] displays; DisplayProfile profile;
            // Takes a snapshot, so a SelectDisplay call during a capture affects only the next
            // frame.
            lock (gate) { Alive(); displays = Selected; profile = DisplayProfile.For(quality); }
            RequireInputDesktop();
            // Timing starts after the desktop check, so a paused session does not count as a slow
            // frame.
            long started = Stopwatch.GetTimestamp();
            var area = Area(displays);
            // Example: a 3840×1080 area with a 1920×1080 profile gives min(1, min(0.5, 1)) = 0.5
            // and a 1920×540 bitmap. The Max(1, …) keeps a tiny scale from producing a zero-sized
            // bitmap.
            double scale = Math.Min(1.0, Math.Min(profile.Width / (double)area.Width, profile.Height / (double)area.Height));
            using (var frame = new Bitmap(Math.Max(1, (int)Math.Round(area.Width * scale)), Math.Max(1, (int)Math.Round(area.Height * scale)), System.Drawing.Imaging.PixelFormat.Format24bppRgb))
            {
                using (var graphics = Graphics.FromImage(frame))
                {
                    graphics.Clear(Color.Black);
                    foreach (var display in displays)
                    {
                        var b = display.Bounds;
                        // Each edge is scaled from its own coordinate, so two screens that touch
                        // (right 1920, left 1920) round to the same pixel column, with no gap or
                        // overlap.
                        var target = Rectangle.FromLTRB((int)Math.Round((b.Left - area.Left) * scale), (int)Math.Round((b.Top - area.Top) * scale),
                            (int)Math.Round((b.Right - area.Left) * scale), (int)Math.Round((b.Bottom - area.Top) * scale));
                        ScreenRaster.CopyScreen(graphics, b, target);
                    }
                }
                // Uses the same byte limit that JpegBounds.Validate applies on the receiving side.
                var jpeg = ScreenJpeg.Encode(frame, profile.JpegQuality, JpegBounds.MaximumBytes);
                long elapsed = Stopwatch.GetTimestamp() - started;
                lock (gate) { frames++; captureTicks += elapsed; slowestTicks = Math.Max(slowestTicks, elapsed); }
                return jpeg;
            }
        }

        /// <summary>
        /// Pointer coordinates are 0..65535 across the selection. Input aimed at Oracle's own
        /// windows, or between shared screens, is dropped; a pointer that does not land where it
        /// was sent throws PointerPositionMismatch, which revokes control.
        /// </summary>
        public void Apply(InputAction action, int a, int b)
        {
            // Checked before the lock or any desktop call, so a bad event never reaches Windows.
            if (!LiveSession.ValidateInput(action, a, b)) throw new ArgumentOutOfRangeException("action");
            LocalDisplay[] displays;
            lock (gate) { Alive(); displays = Selected; }
            RequireInputDesktop();
            // The predicate passes only points inside a selected screen; the black gaps of the
            // union area refuse the move.
            input.Apply(action, a, b, Area(displays), point => displays.Any(d => d.Bounds.Contains(point)));
        }

        public void ReleaseAll() { input.ReleaseAll(); }

        public string ReadClipboardText() { return ClipboardTextAccess.Read(); }

        /// <summary>
        /// A zero owner is passed because the adapter has no window of its own.
        /// </summary>
        public void WriteClipboardText(string text) { ClipboardTextAccess.Write(text, IntPtr.Zero); }

        public string TimingSummary
        {
            get
            {
                lock (gate)
                {
                    // Turns ticks into milliseconds. The average is reported as 0 until the first
                    // frame.
                    double perMs = Stopwatch.Frequency / 1000.0;
                    return "Desktop capture: " + frames.ToString(CultureInfo.InvariantCulture) + " frames, average " +
                        (frames == 0 ? 0 : captureTicks / perMs / frames).ToString("0", CultureInfo.InvariantCulture) + " ms, slowest " +
                        (slowestTicks / perMs).ToString("0", CultureInfo.InvariantCulture) + " ms.";
                }
            }
        }

        private void Alive() { if (disposed) throw new ObjectDisposedException("DesktopAdapter"); }

        /// <summary>
        /// Later Capture and Apply calls throw. Input still held is released even when Dispose is
        /// called again.
        /// </summary>
        public void Dispose()
        {
            lock (gate) disposed = true;
            input.ReleaseAll();
        }
    }

    /// <summary>
    /// The application that had the foreground when local voice input started. Spoken input goes
    /// there only while it keeps the foreground.
    /// </summary>
    public sealed class LocalVoiceTarget : IDesktopAdapter
    {
        /// <summary>
        /// Fixed at construction; every later event is checked against this handle.
        /// </summary>
        private readonly IntPtr window;
        private readonly InputInjector input = new InputInjector();

        public LocalVoiceTarget()
        {
            window = NativeInput.ForegroundWindow();
            // Refuses when Oracle itself is in front, so spoken input never goes into Oracle's own
            // windows.
            if (NativeInput.OwnWindow(window)) throw new InvalidOperationException("Select an input field in another application before voice input starts.");
        }

        public bool IsCurrent { get { return NativeInput.ForegroundWindow() == window; } }

        /// <summary>A spoken click lands at the pointer, which must be over the target application.</summary>
        public void PreparePointer(VoiceInput voice)
        {
            // The real cursor position is used; the click spot comes from the local pointer, not
            // from speech.
            var point = NativeInput.Cursor();
            if (NativeInput.RootWindowAt(point) != window) throw new InvalidOperationException("Point at the target application before saying click.");
            var screen = SystemInformation.VirtualScreen;
            // Maps the virtual screen onto 0..65535. Example: left 0, width 1920, x 1919 gives
            // 65535. Max(1, …) avoids dividing by zero. This writes into the caller's voice, so it
            // must run before that command is applied.
            voice.X = (int)Math.Round((point.X - screen.Left) * 65535d / Math.Max(1, screen.Width - 1));
            voice.Y = (int)Math.Round((point.Y - screen.Top) * 65535d / Math.Max(1, screen.Height - 1));
        }

        public byte[] Capture() { throw new NotSupportedException("Local voice input does not capture the screen."); }

        public void Apply(InputAction action, int a, int b)
        {
            if (!LiveSession.ValidateInput(action, a, b)) throw new ArgumentOutOfRangeException("action");
            // Checked on every event, so switching windows in the middle of a phrase stops the
            // rest of it.
            if (!IsCurrent) throw new InvalidOperationException("The target application changed.");
            // A pointer event must land over the target's root window; anywhere else the move is
            // refused.
            input.Apply(action, a, b, SystemInformation.VirtualScreen, point => NativeInput.RootWindowAt(point) == window);
        }

        public void ReleaseAll() { input.ReleaseAll(); }

        public void Dispose() { input.ReleaseAll(); }
    }

    /// <summary>Sends keyboard and mouse input and remembers what is held down.</summary>
    internal sealed class InputInjector
    {
        private readonly object gate = new object();
        /// <summary>
        /// Virtual-key codes currently held down. left and right record held mouse buttons.
        /// </summary>
        private readonly HashSet<int> keys = new HashSet<int>();
        private bool left, right;

        public void Apply(InputAction action, int a, int b, Rectangle area, Func<Point, bool> allowed)
        {
            lock (gate)
            {
                // Keys, wheel and text go straight to Windows with no position check. Only pointer
                // actions go through the geometry and the allowed test below.
                switch (action)
                {
                    case InputAction.KeyDown: NativeInput.Key(a, false); keys.Add(a); return;
                    case InputAction.KeyUp: NativeInput.Key(a, true); keys.Remove(a); return;
                    case InputAction.Wheel: NativeInput.Mouse(0x0800, a); return;
                    case InputAction.TextCharacter: NativeInput.Text((char)a); return;
                }
                var target = PointerGeometry.PhysicalPoint(area, a, b);
                // A button press is sent only after the move passes allowed and is verified with
                // the own-window test, the cursor mover and the cursor reader.
                bool moved = allowed(target) && PointerGeometry.MoveVerified(target, NativeInput.OwnWindowAt, NativeInput.MoveCursor, NativeInput.Cursor);
                // A refused move still lets a held button go, so nothing stays pressed.
                if (action == InputAction.LeftDown && moved) { NativeInput.Mouse(0x0002, 0); left = true; }
                else if (action == InputAction.RightDown && moved) { NativeInput.Mouse(0x0008, 0); right = true; }
                else if (action == InputAction.LeftUp && (moved || left)) { NativeInput.Mouse(0x0004, 0); left = false; }
                else if (action == InputAction.RightUp && (moved || right)) { NativeInput.Mouse(0x0010, 0); right = false; }
            }
        }

        /// <summary>Called often and on failure paths, so a refused release is not reported.</summary>
        public void ReleaseAll()
        {
            lock (gate)
            {
                // Each key is released on its own, so one refusal does not keep the others down;
                // the set is cleared regardless.
                foreach (var key in keys) try { NativeInput.Key(key, true); } catch (DesktopFailureException) { }
                keys.Clear();
                // Recorded button state is reset even if a release is refused, so the next
                // ReleaseAll does not send it again.
                try { if (left) NativeInput.Mouse(0x0004, 0); if (right) NativeInput.Mouse(0x0010, 0); } catch (DesktopFailureException) { }
                left = right = false;
            }
        }
    }

    internal static class NativeInput
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct NativePoint { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)]
        private struct MouseInput { public int Dx, Dy; public uint Data, Flags, Time; public IntPtr Extra; }
        [StructLayout(LayoutKind.Sequential)]
        private struct KeyboardInput { public ushort Key, Scan; public uint Flags, Time; public IntPtr Extra; }
        [StructLayout(LayoutKind.Explicit)]
        private struct InputUnion { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyboardInput Keyboard; }
        [StructLayout(LayoutKind.Sequential)]
        private struct Input { public uint Type; public InputUnion Data; }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint SendInput(uint count, Input[] inputs, int size);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetCursorPos(out NativePoint point);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")]
        private static extern IntPtr WindowFromPoint(NativePoint point);
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr window, uint flags);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);

        /// <summary>
        /// Read once; OwnWindow compares window owners against this process id.
        /// </summary>
        private static readonly uint OwnProcess = (uint)Process.GetCurrentProcess().Id;

        private static void Send(params Input[] inputs)
        {
            // SendInput returns how many events were inserted. Any shortfall, including a blocked
            // or rejected call, becomes NativeInputRejected with the Win32 error.
            if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(Input))) != inputs.Length)
                throw new DesktopFailureException(DesktopFailureCode.NativeInputRejected, Marshal.GetLastWin32Error());
        }

        public static void Mouse(uint flags, int data)
        {
            // Type 0 is INPUT_MOUSE. The unchecked cast carries a negative wheel delta such as
            // -120 as its two's complement.
            Send(new Input { Type = 0, Data = new InputUnion { Mouse = new MouseInput { Flags = flags, Data = unchecked((uint)data) } } });
        }

        public static void Key(int key, bool up)
        {
            // Type 1 is INPUT_KEYBOARD; key is a virtual-key code, and 0x0002 is KEYEVENTF_KEYUP.
            Send(new Input { Type = 1, Data = new InputUnion { Keyboard = new KeyboardInput { Key = (ushort)key, Flags = up ? 0x0002u : 0u } } });
        }

        /// <summary>KEYEVENTF_UNICODE types the character whatever the keyboard layout.</summary>
        public static void Text(char character)
        {
            // Down and up go in one SendInput call, so they are inserted together with no other
            // input between them.
            Send(new Input { Type = 1, Data = new InputUnion { Keyboard = new KeyboardInput { Scan = character, Flags = 0x0004 } } },
                new Input { Type = 1, Data = new InputUnion { Keyboard = new KeyboardInput { Scan = character, Flags = 0x0004 | 0x0002 } } });
        }

        public static Point Cursor()
        {
            NativePoint point;
            if (!GetCursorPos(out point)) throw new DesktopFailureException(DesktopFailureCode.PointerReadRejected, Marshal.GetLastWin32Error());
            return new Point(point.X, point.Y);
        }

        /// <summary>
        /// Returns the API result instead of throwing, so the caller that verifies the move decides
        /// what a failed move means.
        /// </summary>
        public static bool MoveCursor(Point point) { return SetCursorPos(point.X, point.Y); }

        public static IntPtr ForegroundWindow() { return GetForegroundWindow(); }

        /// <summary>GA_ROOT (2): the top-level window under the point.</summary>
        public static IntPtr RootWindowAt(Point point) { return GetAncestor(WindowFromPoint(new NativePoint { X = point.X, Y = point.Y }), 2); }

        public static bool OwnWindow(IntPtr window)
        {
            // Supplies the own process id, a lookup of a window's owning process, and GetAncestor
            // for the ownership test.
            return WindowOwnership.Protected(window, OwnProcess, w => { uint process; GetWindowThreadProcessId(w, out process); return process; }, GetAncestor);
        }

        public static bool OwnWindowAt(Point point) { return OwnWindow(WindowFromPoint(new NativePoint { X = point.X, Y = point.Y })); }
    }

    /// <summary>Plain text on the Windows clipboard; WinForms needs an STA thread for it.</summary>
    public static class ClipboardTextAccess
    {
        public static string Read()
        {
            return OnSta(() => {
                // A clipboard without Unicode text is an InvalidDataException, which OnSta passes
                // through unchanged.
                if (!Clipboard.ContainsText(TextDataFormat.UnicodeText)) throw new InvalidDataException("The clipboard does not hold text.");
                return ClipboardText.Validate(Clipboard.GetText(TextDataFormat.UnicodeText));
            });
        }

        /// <summary>The clipboard is opened for the calling thread; owner names the window the text comes from and may be zero.</summary>
        public static void Write(string text, IntPtr owner)
        {
            if (text == null) throw new ArgumentNullException("text");
            // An empty string clears the clipboard, because WinForms Clipboard.SetText refuses an
            // empty string.
            OnSta(() => { if (text.Length == 0) Clipboard.Clear(); else Clipboard.SetText(text, TextDataFormat.UnicodeText); return true; });
        }

        /// <summary>A clipboard held by another program is reported as IOException.</summary>
        private static T OnSta<T>(Func<T> work)
        {
            T result = default(T); Exception error = null;
            // The failure is caught inside the thread and rethrown by the caller below, so nothing
            // escapes on the helper thread.
            ThreadStart run = () => { try { result = work(); } catch (Exception failure) { error = failure; } };
            // A caller already on an STA thread runs the work inline and never waits.
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA) run();
            else {
                var thread = new Thread(run) { IsBackground = true };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                // Waits at most five seconds. The background thread cannot keep the process alive
                // if it hangs.
                if (!thread.Join(5000)) throw new IOException("The clipboard did not respond.");
            }
            // WinForms reports a busy clipboard as an ExternalException.
            if (error is ExternalException) throw new IOException("The clipboard is in use by another program.", error);
            // InvalidDataException and IOException pass through; any other failure is wrapped, so
            // callers only deal with those two types.
            if (error != null) throw error is InvalidDataException || error is IOException ? error : new IOException("The clipboard is unavailable.", error);
            return result;
        }
    }

    /// <summary>Checks a received screen frame before it is shown: a complete JPEG of at most 3840×2160.</summary>
    public static class JpegBounds
    {
        /// <summary>
        /// The same limit Capture passes to the encoder, so this host's own frames fit it.
        /// </summary>
        public const int MaximumBytes = 4 * 1024 * 1024;

        public static void Validate(byte[] jpeg)
        {
            // The frame must start with SOI (FF D8) and end with EOI (FF D9).
            if (jpeg == null || jpeg.Length < 4 || jpeg.Length > MaximumBytes || jpeg[0] != 0xFF || jpeg[1] != 0xD8 ||
                jpeg[jpeg.Length - 2] != 0xFF || jpeg[jpeg.Length - 1] != 0xD9) throw new InvalidDataException("Invalid screen frame.");
            int index = 2;
            // Every step needs four bytes: the marker pair and the two-byte length.
            while (index + 4 <= jpeg.Length)
            {
                if (jpeg[index] != 0xFF) break;
                int marker = jpeg[index + 1];
                // FF fill bytes before a marker are skipped one at a time.
                if (marker == 0xFF) { index++; continue; }
                // The big-endian length counts itself but not the two marker bytes.
                int length = (jpeg[index + 2] << 8) | jpeg[index + 3];
                // A scan or end marker before any frame header, or a length running past the data,
                // ends the walk and leads to the throw.
                if (length < 2 || index + 2 + length > jpeg.Length || marker == 0xDA || marker == 0xD9) break;
                // SOF0..SOF15 except DHT (C4), JPG (C8) and DAC (CC) carry the frame size.
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    if (length < 8) break;
                    // After the length come a precision byte, then height and width. Example:
                    // bytes 04 38 07 80 give height 1080 and width 1920.
                    int height = (jpeg[index + 5] << 8) | jpeg[index + 6], width = (jpeg[index + 7] << 8) | jpeg[index + 8];
                    if (width < 1 || height < 1 || width > 3840 || height > 2160) break;
                    // The first frame header decides the result; later segments are not examined.
                    return;
                }
                // Moves to the next marker: the two marker bytes plus the segment length.
                index += 2 + length;
            }
            // Reached whenever no acceptable frame header came first, so a frame without a
            // readable size is refused.
            throw new InvalidDataException("Invalid screen frame.");
        }
    }
}
