/*
 * Shows the remote screen on one whole local monitor and turns local pointer, wheel and key input
 * into session input. The caller pushes JPEG frames through ShowFrame, zoom changes through
 * SetZoom and session state through UpdateSession. Each of these updates the shared image, zoom or
 * scroll extent and invalidates the canvas, whose Paint handler draws the current bitmap. Pointer
 * mapping reads the same image, zoom and scroll position as painting, so a click lands on what is
 * drawn. Toolbar clicks only call the delegates given to the constructor.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Ralbenex.Oracle.Transport;
using Ralbenex.Oracle.Windows;

namespace Ralbenex.Oracle.App
{
    /// <summary>
    /// The remote screen on a whole local screen: a toolbar (status, zoom, quality, leave, disconnect,
    /// block) over a canvas that draws the latest frame by ViewerGeometry and sends pointer, wheel
    /// and key input to the session only while the canvas holds focus.
    /// </summary>
    internal sealed class ViewerFullscreenWindow : Form
    {
        private const string BlockText = "Block all access";
        private readonly SessionBroker session;
        /// <summary>
        /// The zoom menu reports a choice only through this delegate. The shown zoom and its label
        /// change only when SetZoom is called back.
        /// </summary>
        private readonly Action<int> setZoom;
        private readonly Action<DisplayQuality> setQuality;
        private readonly Action focusLost;
        private readonly ViewerToolbarMetrics metrics;
        private readonly FlowLayoutPanel toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false };
        private readonly ViewerCanvas canvas = new ViewerCanvas { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.Black };
        private readonly ToolbarItem status, zoomItem, qualityItem;
        /// <summary>
        /// Owned by this window. It is replaced and disposed in ShowFrame, dropped in UpdateSession
        /// when no frame is available, and disposed on close. While it is null, nothing is drawn
        /// and pointer input is ignored.
        /// </summary>
        private Bitmap image;
        /// <summary>
        /// Read by SetZoom, ShowFrame, PaintFrame and Pointer. It changes only in SetZoom, together
        /// with AutoScrollMinSize.
        /// </summary>
        private int zoom;

        public ViewerFullscreenWindow(SessionBroker session, Screen screen, int zoom, Action<int> setZoom, Action<DisplayQuality> setQuality, Action disconnect, Action stop, Action focusLost)
        {
            ViewerZoom.Validate(zoom);
            this.session = session; this.zoom = zoom; this.setZoom = setZoom; this.setQuality = setQuality; this.focusLost = focusLost;
            // With no border and manual placement, the window covers exactly the bounds of the
            // given screen.
            Text = "Oracle · remote screen"; FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual; Bounds = screen.Bounds;
            Font = new Font("Segoe UI", 9F);
            // Toolbar sizes are scaled by this window's horizontal DPI. The Graphics is used only
            // to read that value and is disposed at once. Every Item call below needs metrics, so
            // this line must come first.
            using (var graphics = CreateGraphics()) metrics = new ViewerToolbarMetrics(graphics.DpiX);
            status = Item("Remote screen", 420, null);
            // The lambda reads the zoomItem field when it is clicked, after the assignment has
            // finished. That lets the item pass itself to Choose as the anchor for its menu.
            zoomItem = Item("Zoom", 150, delegate { Choose(zoomItem, ViewerZoom.Levels, ViewerZoom.Label, delegate (int level) { setZoom(level); }); });
            // Levels 1 to 3 are cast to DisplayQuality, and QualityLabel gives their menu text.
            qualityItem = Item("Quality", 130, delegate { Choose(qualityItem, new[] { 1, 2, 3 }, QualityLabel, delegate (int level) { setQuality((DisplayQuality)level); }); });
            // Items with no caption show only their Text, centred, and get no drop arrow.
            Item(null, 130, Close).Text = "Leave full screen";
            Item(null, 110, disconnect).Text = "Disconnect";
            // ApplyAppearance finds this item by comparing its Text with BlockText to give it the
            // danger colour. The text here and the constant must stay equal.
            Item(null, 140, stop).Text = BlockText;
            zoomItem.Text = ViewerZoom.Label(zoom);
            // WinForms docks controls in reverse order of addition. The toolbar, added last, takes
            // its top strip first, and the canvas fills what is left.
            Controls.Add(canvas); Controls.Add(toolbar);
            canvas.Paint += PaintFrame;
            // Scrolling and resizing move the frame's drawn bounds, so the whole canvas is
            // repainted.
            canvas.Scroll += delegate { canvas.Invalidate(); };
            canvas.Resize += delegate { canvas.Invalidate(); };
            // Input counts only while the canvas has focus; losing it releases held keys and buttons.
            canvas.GotFocus += delegate { session.ViewerFocused = true; };
            canvas.LostFocus += delegate { session.Release(); };
            canvas.MouseMove += delegate (object sender, MouseEventArgs e) { Pointer(e, InputAction.Move, InputAction.Move); };
            // A press first takes focus so that later key events reach the canvas. Pointer then
            // picks the left or right action from e.Button.
            canvas.MouseDown += delegate (object sender, MouseEventArgs e) { if (!canvas.Focused) canvas.Focus(); Pointer(e, InputAction.LeftDown, InputAction.RightDown); };
            canvas.MouseUp += delegate (object sender, MouseEventArgs e) { Pointer(e, InputAction.LeftUp, InputAction.RightUp); };
            // Wheel notches go to the host in multiples of 120, at most ten each way.
            canvas.Wheel = delegate (int delta) { delta = Math.Max(-1200, Math.Min(1200, delta / 120 * 120)); if (delta != 0) session.Input(InputAction.Wheel, delta, 0); };
            canvas.KeyDown += delegate (object sender, KeyEventArgs e) { Key(e, InputAction.KeyDown); };
            canvas.KeyUp += delegate (object sender, KeyEventArgs e) { Key(e, InputAction.KeyUp); };
            // Losing activation to another window releases held keys and buttons, even if the
            // canvas still holds focus, and then reports the loss through focusLost.
            Deactivate += delegate { session.Release(); focusLost(); };
            // Focus can only be set once the form is visible. From this point, input counts.
            Shown += delegate { canvas.Focus(); };
            FormClosed += delegate { if (image != null) { image.Dispose(); image = null; } };
            ApplyAppearance("light", "original");
        }

        private ToolbarItem Item(string caption, int width, Action click)
        {
            // Only items with both a caption and an action, the zoom and quality items, get the
            // drop arrow.
            var item = new ToolbarItem(metrics, caption, width) { Drops = caption != null && click != null };
            // Argument, invalid-operation and IO errors from an action are shown over this window.
            // Any other exception is rethrown out of the Click handler.
            if (click != null) item.Click += delegate { try { click(); } catch (Exception error) { if (error is ArgumentException || error is InvalidOperationException || error is IOException) MessageBox.Show(this, error.Message, "Oracle"); else throw; } };
            toolbar.Controls.Add(item);
            return item;
        }

        private void Choose(ToolbarItem item, int[] values, Func<int, string> label, Action<int> choose)
        {
            var menu = new ContextMenuStrip();
            // Unlike Item, this shows any exception from the chosen action in a message box.
            foreach (int value in values) { int chosen = value; menu.Items.Add(label(value), null, delegate { try { choose(chosen); } catch (Exception error) { MessageBox.Show(this, error.Message, "Oracle"); } }); }
            // Disposal is posted with BeginInvoke, so the menu is not disposed inside its own
            // Closed event.
            menu.Closed += delegate { BeginInvoke(new Action(menu.Dispose)); };
            // The menu opens directly below the item.
            menu.Show(item, new Point(0, item.Height));
        }

        /// <summary>
        /// Any value other than 1 or 3 reads as Balanced, including 2 and out-of-range values.
        /// </summary>
        private static string QualityLabel(int value) { return value == 1 ? "Data saver" : value == 3 ? "High" : "Balanced"; }

        public void ApplyAppearance(string appearance, string palette)
        {
            var colors = ViewerAppearance.Create(appearance, palette);
            toolbar.BackColor = colors.Toolbar;
            // Item is the only code that adds to toolbar, and it adds only ToolbarItem, so the
            // typed foreach cast holds.
            foreach (ToolbarItem item in toolbar.Controls)
            {
                item.BackColor = colors.Button; item.Muted = colors.Muted; item.Accent = colors.Accent; item.Border = colors.Border;
                item.ForeColor = item.Text == BlockText ? colors.Danger : colors.Text;
                item.Invalidate();
            }
        }

        public void SetZoom(int percent)
        {
            ViewerZoom.Validate(percent);
            zoom = percent; zoomItem.Text = ViewerZoom.Label(percent);
            // The scroll extent follows the zoomed frame size. With no frame, the old extent stays
            // until the next ShowFrame sets it.
            if (image != null) canvas.AutoScrollMinSize = ViewerGeometry.VirtualSize(image.Size, zoom);
            canvas.Invalidate();
        }

        public void ShowFrame(byte[] jpeg)
        {
            Bitmap next;
            // Decoding happens before image is touched, so a JPEG that fails to decode leaves the
            // previous frame in place. The decoded image is copied into a new Bitmap because GDI+
            // needs the source stream of Image.FromStream to stay open as long as that image
            // lives.
            using (var stream = new MemoryStream(jpeg)) using (var decoded = Image.FromStream(stream)) next = new Bitmap(decoded);
            // The field is swapped before the old bitmap is disposed, so image never refers to a
            // disposed bitmap.
            var previous = image; image = next; if (previous != null) previous.Dispose();
            var size = ViewerGeometry.VirtualSize(image.Size, zoom);
            // The extent is set only when it changes, so a stream of same-sized frames leaves the
            // scroll bars alone.
            if (canvas.AutoScrollMinSize != size) canvas.AutoScrollMinSize = size;
            canvas.Invalidate();
        }

        public void UpdateSession()
        {
            status.Caption = string.IsNullOrEmpty(session.PeerName) ? "Remote screen" : session.PeerName;
            status.Text = session.Status;
            // session.Quality is passed as the int that QualityLabel maps.
            qualityItem.Text = QualityLabel(session.Quality);
            // A screen switch or a paused desktop hides the old frame until a new one arrives.
            if (!session.FrameAvailable && image != null) { image.Dispose(); image = null; canvas.Invalidate(); }
        }

        private void PaintFrame(object sender, PaintEventArgs e)
        {
            // Clearing first leaves black bars around a frame smaller than the canvas, and a black
            // canvas when there is no frame.
            e.Graphics.Clear(canvas.BackColor);
            if (image == null) return;
            e.Graphics.DrawImage(image, ViewerGeometry.ImageBounds(canvas.ClientSize, image.Size, zoom, canvas.AutoScrollPosition));
        }

        private void Pointer(MouseEventArgs e, InputAction left, InputAction right)
        {
            Point normalized;
            // Middle and extra buttons are ignored. None passes so that plain moves are sent.
            if (image == null || e.Button != MouseButtons.None && e.Button != MouseButtons.Left && e.Button != MouseButtons.Right) return;
            // Only positions that TryNormalize accepts are sent, and they are sent in its
            // normalized coordinates, not canvas pixels.
            if (!ViewerGeometry.TryNormalize(e.Location, canvas.ClientSize, image.Size, zoom, canvas.AutoScrollPosition, out normalized)) return;
            // Move is passed as both actions, so a drag with the right button still sends Move.
            session.Input(e.Button == MouseButtons.Right ? right : left, normalized.X, normalized.Y);
        }

        private void Key(KeyEventArgs e, InputAction action)
        {
            // Keys stay in the remote session and never reach local shortcuts; codes the host does
            // not accept are dropped here.
            e.Handled = true; e.SuppressKeyPress = true;
            if (LiveSession.ValidateInput(action, (int)e.KeyCode, 0)) session.Input(action, (int)e.KeyCode, 0);
        }

        private sealed class ViewerCanvas : Panel
        {
            public Action<int> Wheel;
            /// <summary>
            /// A Panel is not selectable by default. Making it selectable and a tab stop lets it
            /// take focus, so focus and key events fire.
            /// </summary>
            public ViewerCanvas() { DoubleBuffered = true; SetStyle(ControlStyles.Selectable, true); TabStop = true; }
            /// <summary>
            /// Every key counts as input, so arrows, Tab and Enter reach KeyDown instead of moving
            /// focus.
            /// </summary>
            protected override bool IsInputKey(Keys keyData) { return true; }
            // The wheel scrolls the remote screen, not this panel.
            protected override void OnMouseWheel(MouseEventArgs e) { if (Wheel != null) Wheel(e.Delta); }
        }

        private sealed class ToolbarItem : Control
        {
            private readonly ViewerToolbarMetrics metrics;
            private string caption;
            public Color Muted, Accent, Border;
            public bool Drops;
            public string Caption { get { return caption; } set { caption = value; Invalidate(); } }
            public ToolbarItem(ViewerToolbarMetrics metrics, string caption, int width)
            {
                this.metrics = metrics; this.caption = caption;
                // Widths are given in logical units and scaled by metrics.Pixels. Every item is 40
                // units high and has a 4-unit margin.
                Size = new Size(metrics.Pixels(width), metrics.Pixels(40)); Margin = new Padding(metrics.Pixels(4));
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }
            protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.Clear(BackColor);
                // GDI+ draws a rectangle one pixel wider and taller than its size. Width - 1 and
                // Height - 1 keep the right and bottom border inside the control.
                using (var pen = new Pen(Border)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
                bool labeled = caption != null;
                // A captioned item draws its caption in the muted colour and its value
                // left-aligned in the value area. An item without a caption centres its value
                // instead.
                if (labeled) TextRenderer.DrawText(e.Graphics, caption, Font, metrics.Caption(ClientSize), Muted, TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
                TextRenderer.DrawText(e.Graphics, Text, Font, metrics.Value(ClientSize, labeled), ForeColor,
                    (labeled ? TextFormatFlags.Left : TextFormatFlags.HorizontalCenter) | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                // An item that opens a menu is marked by the accent arrow.
                if (Drops) TextRenderer.DrawText(e.Graphics, "▾", Font, new Rectangle(Width - metrics.Pixels(24), 0, metrics.Pixels(20), Height), Accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
    }
}
