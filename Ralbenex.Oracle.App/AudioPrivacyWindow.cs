/*
 * Shows a small topmost tool window, kept out of the taskbar, while the microphone is in use, with
 * a status label and a button that calls the stop callback given by the caller. The caller
 * refreshes the text through UpdateStatus. Closing the window any other way also calls stop, while
 * CloseSilently closes it without calling stop.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Ralbenex.Oracle.App
{
sealed class AudioPrivacyWindow : Form
{
    private readonly Label status;
    private readonly Action stop;
    /// <summary>
    /// Set only by CloseSilently, so the FormClosing handler skips the stop callback.
    /// </summary>
    private bool silent;
    protected override bool ShowWithoutActivation => true;
    protected override CreateParams CreateParams { get { var p = base.CreateParams; p.ExStyle |= 0x0800_0000; return p; } }
    public AudioPrivacyWindow(Action stop)
    {
        this.stop = stop;
        status = new Label { AutoSize = true, MaximumSize = new Size(320, 0), ForeColor = Color.White, Margin = new Padding(0, 8, 12, 0) };
        Text = "Oracle · microphone active";
        ShowInTaskbar = false; TopMost = true; FormBorderStyle = FormBorderStyle.FixedToolWindow; ControlBox = false;
        AutoScaleDimensions = new SizeF(96F, 96F); AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Color.FromArgb(16, 43, 80); Font = new Font("Segoe UI", 9F); AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        var panel = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(12) };
        panel.Controls.Add(status);
        var button = new Button { Text = "Stop microphone", AutoSize = true, FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(182, 68, 25), ForeColor = Color.White, Padding = new Padding(8) };
        button.Click += (sender, e) => stop();
        panel.Controls.Add(button);
        Controls.Add(panel);
        // Placed just after Shown, once the caller has set the status (Mono raises Shown within
        // Show) and autosizing has set Width and Height. Math.Max keeps the corner
        // inside the working area, e.g. right edge 1920 and width 300 give X 1600.
        Shown += (sender, e) => BeginInvoke(new Action(() => { var area = Screen.PrimaryScreen.WorkingArea; Location = new Point(Math.Max(area.Left, area.Right - Width - 20), Math.Max(area.Top, area.Bottom - Height - 20)); }));
        // Any close not started through CloseSilently, including the user closing the window, runs
        // stop.
        FormClosing += (sender, e) => { if (!silent) stop(); };
    }
    /// <summary>
    /// Adds the shortcut hint as a second line; MaximumSize makes the label wrap at 320 pixels.
    /// </summary>
    public void UpdateStatus(string text) => status.Text = $"{text}\nCtrl + Shift + F10 stops microphone use";
    public void CloseSilently() { silent = true; Close(); }
}
}
