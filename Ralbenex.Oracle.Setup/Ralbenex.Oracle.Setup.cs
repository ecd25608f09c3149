/*
 * A per-user setup program for Ralbenex Oracle that installs, updates or removes the app, either
 * silently from command-line switches or through a small dialog. Main looks at the arguments and
 * sends each switch to the static Package and InstalledProcess helpers. With no arguments or only
 * "--uninstall", it opens SetupWindow instead. The window's single action button calls those same
 * helpers, then switches to launching the installed executable once an install succeeds. Exit code
 * 0 means success, 1 means a failed operation and 2 means unusable arguments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Ralbenex.Oracle.Setup {
 internal sealed class SetupWindow : Form {
  /// <summary>
  /// The remove flag is fixed at construction, and the action button's Tag marks whether the button
  /// now launches the installed app instead of running setup.
  /// </summary>
  private readonly Button action; private readonly Label message; private readonly bool remove;
  internal SetupWindow(bool uninstall) {
   remove=uninstall;
   // Update mode is chosen only when not removing and the Package.Root directory already exists,
   // so a folder left behind also counts as an update.
   bool update=!remove&&Directory.Exists(Package.Root);
   this.AutoScaleMode=AutoScaleMode.None;
   this.Text="Ralbenex Oracle · "+(remove?"Remove":update?"Update":"Setup");
   this.AutoSize=true;
   AutoSizeMode=AutoSizeMode.GrowAndShrink;
   FormBorderStyle=FormBorderStyle.FixedDialog;
   MaximizeBox=false;
   StartPosition=FormStartPosition.CenterScreen;
   Font=new Font("Segoe UI",10f);
   BackColor=Color.FromArgb(255,249,241);
   using(var icon=Assembly.GetExecutingAssembly().GetManifestResourceStream("Oracle.Icon"))
    Icon=new Icon(icon);
   var outer=new TableLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,ColumnCount=1,Dock=DockStyle.Fill,Margin=Padding.Empty};
   Controls.Add(outer);
   var banner=new Label{Text="ORACLE",Font=new Font("Segoe UI",25f,FontStyle.Bold),ForeColor=Color.White,BackColor=Color.FromArgb(16,43,80),AutoSize=true,Dock=DockStyle.Fill,Padding=new Padding(30,23,30,23),Margin=Padding.Empty};
   outer.Controls.Add(banner);
   var title=new Label{Text=remove?"Remove Ralbenex Oracle":update?"Update Ralbenex Oracle":"Install Ralbenex Oracle",Font=new Font("Segoe UI",21f,FontStyle.Bold),ForeColor=Color.FromArgb(16,43,80),AutoSize=true,Margin=new Padding(30,24,30,16)};
   outer.Controls.Add(title);
   string version=Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
   string installMessage="Install Ralbenex Oracle "+version+" for your Windows account.\n\nNo administrator account, background service or automatic startup.\nViewing, keyboard/mouse, voice input and microphone voice chat stay separate.";
   string updateMessage="Update Ralbenex Oracle to "+version+" for your Windows account.\n\nSetup will ask the current app to close. If it keeps running, you can choose to force close it. Closing Oracle ends active remote sessions and file transfers.";
   message=new Label{AutoSize=true,MaximumSize=new Size(590,0),MinimumSize=new Size(560,135),Margin=new Padding(32,0,32,20),ForeColor=Color.FromArgb(70,87,105),Text=remove?
"Remove this app for your Windows account.\n\nYour device identity and protected settings will be kept. No remote session will be started."
:(update?updateMessage:installMessage)+"\n\nLocation: "+Package.Root};
   outer.Controls.Add(message);
   var actions=new FlowLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,FlowDirection=FlowDirection.RightToLeft,Dock=DockStyle.Fill,Margin=new Padding(30,0,30,20)};
   outer.Controls.Add(actions);
   action=new Button{Text=remove?"Remove app":update?"Update Oracle":"Install Oracle",AutoSize=true,MinimumSize=new Size(160,45),BackColor=Color.FromArgb(216,81,8),ForeColor=Color.White,FlatStyle=FlatStyle.Flat};
   actions.Controls.Add(action);
   var close=new Button{Text="Close",AutoSize=true,MinimumSize=new Size(105,45)};
   close.Click+=delegate{Close();};
   actions.Controls.Add(close);
   var footer=new Label{Text="RALBENEX TECHNOLOGIES  /  WINDOWS "+version,ForeColor=Color.FromArgb(104,119,135),AutoSize=true,Font=new Font("Segoe UI",8f),Margin=new Padding(32,0,32,18)};
   outer.Controls.Add(footer);
   // The Tag check comes first, so that after a successful install the same button starts the app
   // rather than installing again. The button stays disabled while work runs, and every path that
   // keeps the window open enables it again.
   action.Click+=delegate{
    action.Enabled=false;
    try{
     if((string)action.Tag=="installed")
     {
      Process.Start(new ProcessStartInfo(Path.Combine(Package.Root,"Ralbenex.Oracle.exe")){UseShellExecute=false});
      Close();
      return;
     }
     if(remove)
     {
      Package.PrepareRemoval();
      Close();
      return;
     }
     // CloseForUpdate receives ConfirmForceClose as a callback, so the user is asked before a
     // force close. A false result leaves nothing installed and lets the user press the button
     // again.
     if(!Package.CloseForUpdate(Package.Root,ConfirmForceClose))
     {
      message.Text="Setup is ready to retry. You can exit Oracle from the Windows system tray or choose force close when prompted.";
      action.Enabled=true;
      return;
     }
     Package.Install();
     message.Text=(update?"Updated":"Installed")+" for your Windows account.\n\nOpen Oracle from the Start menu. Access remains off until you start and approve a session.\n\nMicrosoft Edge WebView2 Runtime and .NET Framework 4.8 are required.";
     action.Text="Open Oracle";
     action.Enabled=true;
     // Setting the Tag last means it is set only after Install returned without throwing.
     action.Tag="installed";
    }catch(Exception error){
     message.Text=error.Message+"\n\nYour protected identity and settings were preserved.";
     action.Enabled=true;
    }
   };
  }
  /// <summary>
  /// Button2 ("No") is the default, so pressing Enter does not force close; the method returns true
  /// only for an explicit Yes.
  /// </summary>
  private bool ConfirmForceClose()
  {
   return MessageBox.Show(this,
    "Oracle is still running. Force closing it will end any active Oracle sessions and file transfers.\n\nForce close Oracle and continue updating?",
    "Force close Ralbenex Oracle?",
    MessageBoxButtons.YesNo,
    MessageBoxIcon.Warning,
    MessageBoxDefaultButton.Button2)==DialogResult.Yes;
  }
 }
 internal static class Program {
  [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
  [STAThread] private static int Main(string[] args) {
   // These silent switches are handled before DPI awareness and visual styles are set up, and the
   // first two never show any UI. Payload is called with null, and any exception becomes exit code
   // 1.
   if(args.Length==1&&args[0]=="--verify-payload") {
    try{Package.Payload(null);return 0;}catch{return 1;}
   }
   if(args.Length==1&&args[0]=="--install-current-user") {
    try{Package.Install();return 0;}catch(Exception error){Console.Error.WriteLine("Oracle installation failed: "+error.Message);return 1;}
   }
   // A process id that is not a positive integer returns 2. A third argument must be a
   // 32-hex-digit GUID ("N" format) for the wait-based path; otherwise the parent process is
   // opened and awaited directly. Both paths wait up to 30000 ms, and Install runs only after the
   // wait succeeds.
   if((args.Length==2||args.Length==3)&&args[0]=="--update-current-user") {
    try{
     int processId;
     if(!int.TryParse(args[1],out processId)||processId<=0)return 2;
     string exePath=Path.Combine(Package.Root,"Ralbenex.Oracle.exe");
     if(args.Length==3)
     {
      Guid waitId;
      if(!Guid.TryParseExact(args[2],"N",out waitId))return 2;
      // A failed wait returns 1 with no message box, unlike the exceptions caught below.
      if(!InstalledProcess.WaitForUpdateParent(processId,exePath,waitId,30000))
       return 1;
     }
     else
     {
      using(InstalledProcess process=InstalledProcess.OpenUpdateParent(processId,exePath))
       if(!process.WaitForExit(30000)) throw new IOException("Oracle did not exit. Update was not applied.");
     }
     Package.Install();
    }catch{
     MessageBox.Show("The update could not be completed. Open Oracle and check Updates before retrying.","Oracle update");
     return 1;
    }
    // Relaunching has its own try block, so a launch failure is reported separately from an update
    // that already installed.
    try{Process.Start(new ProcessStartInfo(Path.Combine(Package.Root,"Ralbenex.Oracle.exe")){UseShellExecute=false});return 0;}
    catch{MessageBox.Show("The update installed, but Oracle could not reopen automatically. Open Ralbenex Oracle from the Start menu.","Oracle update");return 1;}
   }
   // DPI awareness is set before any window is created, which pairs with the window's
   // AutoScaleMode.None.
   SetProcessDPIAware();
   Application.EnableVisualStyles();
   Application.SetCompatibleTextRenderingDefault(false);
   try{
    if(args.Length==2&&args[0]=="--cleanup") {
     int processId;
     if(!int.TryParse(args[1],out processId))return 2;
     Package.Remove(processId);
     MessageBox.Show("Ralbenex Oracle was removed. Your device identity and protected settings were kept.","Ralbenex Oracle");
     return 0;
    }
    // Any arguments other than exactly "--uninstall" return 2. For example, no arguments gives
    // SetupWindow(false), while "--uninstall" gives SetupWindow(true).
    if(args.Length>0&&!(args.Length==1&&args[0]=="--uninstall"))return 2;
    Application.Run(new SetupWindow(args.Length==1));
    return 0;
   }catch(Exception error){MessageBox.Show(error.Message,"Oracle setup",MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;}
  }
 }
}
