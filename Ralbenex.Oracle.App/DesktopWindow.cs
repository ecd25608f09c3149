/*
 * Main window of the Windows app: it hosts a WebView2 page served from a fixed local origin and
 * keeps that page in step with a SessionBroker, saved device settings and local voice and
 * microphone use. Session callbacks are marshalled onto the UI thread through Ui and end in
 * PushState, which posts a full JSON state snapshot, or in PushFrame, which posts each frame.
 * Messages reach the page only while the interface state is Ready and the page sits at Origin. A
 * first renderer crash queues one recovery; any other process failure marks the interface
 * Unavailable and blocks access. EndSession stops every kind of access and saves the blocked
 * choice, and a global stop shortcut stays registered only while audio capture or sending is
 * active.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Ralbenex.Oracle.Transport;
using Ralbenex.Oracle.Windows;

namespace Ralbenex.Oracle.App {
    internal sealed partial class DesktopWindow : Form {
        /// <summary>
        /// Local() compares the page's current source with this exact string, and
        /// BeginInterfaceRecovery navigates back to it.
        /// </summary>
        private const string Origin="https://oracle.localhost/index.html";
        /// <summary>
        /// Only Ready makes the ready property true. RecoveryQueued and Recovering cover the single
        /// renderer restart, and HandleInterfaceProcessFailure ignores every failure once the state
        /// is Unavailable.
        /// </summary>
        private enum InterfaceState{Starting,Ready,RecoveryQueued,Recovering,Unavailable}
        [DllImport("user32.dll",SetLastError=true)] private static extern bool RegisterHotKey(IntPtr window,int id,uint modifiers,uint key);
        [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr window,int id);
        /// <summary>
        /// The same id is passed to RegisterHotKey and UnregisterHotKey, and WndProc matches it
        /// against the hotkey message's WParam.
        /// </summary>
        private const int StopAudioHotkey=0x4F52;
        private readonly WebView2 web=new WebView2();
        /// <summary>
        /// 8*1024*1024 allows 8,388,608 characters of JSON per message, which must hold a base64
        /// frame plus its small wrapper.
        /// </summary>
        private readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=8*1024*1024,RecursionLimit=16};
        private readonly DeviceStore store;
        private readonly DeviceSettings settings;
        private readonly SessionBroker session;
        private readonly TrayWindowLifetime tray;
        private SessionPresenceWindow sessionPresence;
        /// <summary>
        /// Newest entry first; Log trims the list to 50 entries.
        /// </summary>
        private readonly List<string> activity=new List<string>();
        private readonly Panel panic=new Panel{Dock=DockStyle.Top,Height=42,BackColor=Color.FromArgb(16,43,80),Visible=false};
        private readonly Label liveStatus=new Label{Dock=DockStyle.Fill,ForeColor=Color.White,Padding=new Padding(16,10,0,0)};
        private readonly FlowLayoutPanel interfaceNotice=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(28),Visible=false};
        private readonly Label interfaceNoticeText=new Label{AutoSize=true,MaximumSize=new Size(620,0),Margin=new Padding(0,0,0,16)};
        /// <summary>
        /// Fires 10 seconds after it is started unless CompleteInterfaceRecovery or
        /// ShowInterfaceUnavailable stops it first; a tick gives up on the interface.
        /// </summary>
        private readonly Timer interfaceRecoveryTimer=new Timer{Interval=10000};
        private InterfaceState interfaceState;
        /// <summary>
        /// Set by the first renderer exit that is recovered; while it is set, a later renderer exit
        /// goes straight to Unavailable.
        /// </summary>
        private bool rendererRecoveryAttempted;
        /// <summary>
        /// CompleteInterfaceRecovery needs both of these flags to be true before it treats the
        /// interface as restored.
        /// </summary>
        private bool recoveryNavigationComplete;
        private bool recoveryReadyMessage;
        private ulong? recoveryNavigationId;
        private LocalDisplay[] localDisplays=new LocalDisplay[0];
        private string[] sharedDisplayIds=new string[0];
        private string ownerKey;
        private string invitation;
        private LocalFileSelection preparedFile;
        private SessionInvitation pendingJoin;
        private DateTime invitationExpires;
        private bool busy;
        private bool integrationChecking;
        private ViewerFullscreenWindow viewer;
        private byte[] latestFrame;
        private string viewerAppearance="light";
        private string viewerPalette="original";
        private LocalSpeech speech;
        private LocalVoiceTarget localTarget;
        private AudioPrivacyWindow audioNotice;
        private Timer voiceCountdown;
        private System.Threading.Timer localVoiceWatch;
        private readonly SpeechLanguage[] speechLanguages=LocalSpeech.Languages();
        private string voiceTarget;
        /// <summary>
        /// Declared volatile, so reads on any thread see the latest write.
        /// </summary>
        private volatile bool voiceListening;
        private bool hotkey;
        private int countdown;
        /// <summary>
        /// Incremented atomically by StopVoice, so each stop produces a new value.
        /// </summary>
        private long voiceRun;
        private string trayFileNotice;
        private bool traySuspendPending;
        private ReleaseCatalog updateCatalog;
        private OracleRelease availableUpdate;
        private string updateFile;
        private string updateStatus="Check for updates to see recent releases.";
        private bool updateBusy;
        private bool updateInstalling;
        private bool automaticInstallFailed;
        private long nextUpdateCheck;
        private long nextAutomaticDownload;
        private Timer updateTimer;
        private bool sessionNotifications;
        private NativeAccountClient accountClient;
        private NativeAccountStore accountStore;
        private NativeAccountGrant accountGrant;
        private NativeLinkRequest accountLink;
        private NativeAccountSnapshot accountSnapshot;
        private bool accountNicknameBusy;
        private long accountRefreshRetryAt;
        private Timer accountTimer;
        private bool accountBusy;
        private bool accountSyncing;
        private bool accountClosing;
        private bool accountRestricted;
        private bool accountRefreshAttempted;
        private string accountStatus="Link this Windows device to an approved Oracle account.";
        private string accountConsentId;
        private readonly AccountConnectionGuard accountConnections=new AccountConnectionGuard();
        private NativeUnattendedStore unattendedStore;
        private NativeUnattendedLocal unattendedLocal;
        private UnattendedLease unattendedLease;
        private bool unattendedActivationBusy;
        private bool unattendedPolicyCurrent;
        private bool? unattendedReviewCurrent;
        private long unattendedEpoch;
        private string unattendedStatus="Trusted access is disabled.";
        private NativeBrowserOffer browserOffer;
        private bool browserAnswerBusy;
        private BrowserViewerContext browserViewer;
        /// <summary>
        /// True only in the Ready state, which is what gates Post through Local().
        /// </summary>
        private bool ready{get{return interfaceState==InterfaceState.Ready;}}
        /// <summary>
        /// Both values are computed before either field is assigned, so if either call throws, the
        /// previous display list and selection stay in place. The saved shared ids are matched
        /// against the ids of the displays that exist now.
        /// </summary>
        private void RefreshDisplays() {
            var displays=DesktopAdapter.AvailableDisplays();
            var shared=DesktopBridgePolicy.RestoreDisplaySelection(settings.SharedDisplayIds,displays.Select(value=>value.Id).ToArray());
            localDisplays=displays;
            sharedDisplayIds=shared;
        }
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is true when the main window has focus, or
        /// when a fullscreen viewer exists and has focus.
        /// </summary>
        private bool RemoteInputFocused { get { return ContainsFocus || viewer!=null && viewer.ContainsFocus; } }
        /// <summary>
        /// The first message is forwarded to WindowsSessionChanged and still falls through to
        /// base.WndProc. The hotkey message carrying StopAudioHotkey is consumed here and is not
        /// passed on.
        /// </summary>
        protected override void WndProc(ref Message message) {
            if(message.Msg==0x02B1 && session!=null) WindowsSessionChanged(message.LParam.ToInt32(),message.WParam.ToInt32());
            if(message.Msg==0x0312 && message.WParam.ToInt32()==StopAudioHotkey) StopMicrophoneUse();
            else base.WndProc(ref message);
        }
        /// <summary>
        /// The store is loaded before the SessionBroker is built, because the broker takes its
        /// starting quality from settings.DisplayQuality, converted from int through byte to the
        /// enum. Close-to-tray defaults to true when it was never saved. A failed display inventory
        /// is only logged, so the app can still join a host.
        /// </summary>
        public DesktopWindow() {
            Text="Ralbenex Oracle";Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);WindowState=FormWindowState.Maximized;MinimumSize=new Size(1050,740);
            AutoScaleDimensions=new SizeF(96F,96F);
            AutoScaleMode=AutoScaleMode.Dpi;
            store=new DeviceStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Ralbenex","OracleApplication"));
            settings=store.Load();
            ownerKey=settings.OwnerCredential;
            session=new SessionBroker(Ui,Log,PushState,PushFrame,(DisplayQuality)(byte)settings.DisplayQuality,null);
            this.tray=new TrayWindowLifetime(this,this.Icon,delegate{return settings.CloseToTray??true;},ExplainTrayClose,this.PrepareTrayHide,this.EndSession);
            InitializeAccount();
            InitializeUpdates();
            InitializeWindowsSession();
            try{RefreshDisplays();}catch{Log("Local display inventory unavailable. You may still join a host.");}
            // Chat callbacks post straight to the page; Post drops them unless the interface is
            // ready.
            session.ChatMessage=(epoch,text,outgoing)=>Post(new{type="session-chat-message",epoch,text,outgoing});
            session.ChatNotice=(epoch,text)=>Post(new{type="session-chat-notice",epoch,text});
            var exit=new Button{Text="Exit Oracle",AutoSize=true};exit.Click+=delegate{ExitApplication();};
            interfaceNotice.Controls.Add(interfaceNoticeText);interfaceNotice.Controls.Add(exit);
            interfaceRecoveryTimer.Tick+=delegate{ShowInterfaceUnavailable();};
            FormClosed+=delegate{interfaceRecoveryTimer.Dispose();};
            web.Dock=DockStyle.Fill;Controls.Add(web);Controls.Add(interfaceNotice);Controls.Add(panic);panic.Controls.Add(liveStatus);
            // The page loads once the window exists; until then no message is posted or accepted.
            Load+=delegate{InitializeInterface();};
            var stopAll=new Button{Text="BLOCK ALL ACCESS",Dock=DockStyle.Right,Width=190,BackColor=Color.FromArgb(176,51,45),ForeColor=Color.White,FlatStyle=FlatStyle.Flat};
            stopAll.Click+=delegate{EndSession();};panic.Controls.Add(stopAll);
            // On deactivation the session is released and, through Ui, remote dictation stops if
            // neither window holds focus. BeginInvoke runs that focus check after the current
            // message has been handled. The revoke and disconnect handlers copy speech into a
            // local first, because StopVoice can set the field to null.
            Deactivate+=delegate{session.Release();Ui(delegate{if(voiceTarget=="remote" && voiceListening && !RemoteInputFocused) StopVoice(true);});};session.VoiceRevoked=delegate{var active=speech;if(voiceTarget=="remote" && active!=null) active.Stop();};session.Disconnected=delegate{var active=speech;if(voiceTarget=="remote" && active!=null) active.Stop();};
            // Closing tears down presence, voice, the viewer, the session, the shortcut and the
            // audio notice. It also drops the owner credential, invitation, pending join and last
            // frame from memory.
            FormClosing+=delegate{if(sessionPresence!=null){sessionPresence.Dispose();sessionPresence=null;}StopVoice(false);if(viewer!=null) viewer.Close();session.Dispose();if(hotkey) UnregisterHotKey(Handle,StopAudioHotkey);if(audioNotice!=null) audioNotice.CloseSilently();ownerKey=null;invitation=null;pendingJoin=null;latestFrame=null;};
            // Checks once per second; as soon as UTC time reaches invitationExpires, the
            // invitation is cleared and the page is updated.
            Timer expiry=new Timer{Interval=1000};expiry.Tick+=delegate{if(invitation!=null && DateTime.UtcNow>=invitationExpires){invitation=null;PushState();}};expiry.Start();FormClosed+=delegate{expiry.Dispose();};
        }
        /// <summary>
        /// Every callback from another thread goes through here. Calls made after disposal, or
        /// while BeginInvoke throws InvalidOperationException, are dropped silently.
        /// </summary>
        private void Ui(Action action) {
            if(IsDisposed) return;
            try{BeginInvoke(action);}catch(InvalidOperationException){}
        }
        /// <summary>
        /// Each entry is stamped with local HH:mm:ss. Inserting at 0 and then removing index 50
        /// keeps at most 50 entries.
        /// </summary>
        private void Log(string value) {activity.Insert(0,DateTime.Now.ToString("HH:mm:ss")+"  "+value);if(activity.Count>50)activity.RemoveAt(50);}
        private bool Local(){return ready && web.CoreWebView2!=null && web.CoreWebView2.Source==Origin;}
        /// <summary>
        /// Nothing is posted while the WebView is suspended, and COM failures are swallowed so that
        /// pushing state never throws into its callers.
        /// </summary>
        private void Post(object value){try{if(Local() && !web.CoreWebView2.IsSuspended) web.CoreWebView2.PostWebMessageAsJson(json.Serialize(value));}catch(COMException){}}
        /// <summary>
        /// The latest frame is kept so that a fullscreen viewer opened later can show something at
        /// once. Base64 adds a third: a 300,000-byte JPEG becomes 400,000 characters.
        /// </summary>
        private void PushFrame(byte[] jpeg) {latestFrame=jpeg;if(viewer!=null)viewer.ShowFrame(jpeg);Post(new{type="frame",displayEpoch=session.DisplayEpoch,jpeg=Convert.ToBase64String(jpeg)});}
        /// <summary>
        /// Applies the session's current state to local windows first, then posts one full
        /// snapshot. The page therefore never needs earlier messages to rebuild its view.
        /// </summary>
        private void PushState() {
            UpdateAccountSessionSafety();
            // A fullscreen viewer exists only while viewing a remote screen without also hosting.
            // The field is cleared before Close, so the viewer's FormClosed handler sees it is
            // already null.
            if(!session.Active || !session.Viewing || session.Hosting) {latestFrame=null;if(viewer!=null){var active=viewer;viewer=null;active.Close();}}
            else {if(!session.FrameAvailable)latestFrame=null;if(viewer!=null)viewer.UpdateSession();}
            // Remote dictation stops once the session ends, voice is withdrawn, or a request is
            // pending.
            if(voiceTarget=="remote" && voiceListening && (!session.Active || !session.Voice || session.RequestPending!=null)) StopVoice(false);
            UpdateAudioNotice();
            UpdateTrayPresence();
            panic.Visible=session.Active || accountRequestId!=null || accountConnecting || voiceListening || countdown>0 || session.MicrophoneSending;
            // Priority order: a pending account request with no active session, then listening,
            // then the target-selection countdown, then microphone sending, then the two hosting
            // modes, and finally the viewer default.
            liveStatus.Text=(accountRequestId!=null || accountConnecting) && !session.Active ? "Account session request pending · Stop cancels this request" : voiceListening ? "Voice input listening → " + (voiceTarget=="local" ? "This PC" : "Connected PC") : countdown>0 ? "Select the local target application's input field · " + countdown + " seconds" : session.MicrophoneSending ? "Microphone voice chat is being sent to the host speakers" : session.Hosting ? session.Unattended ? "Unattended hosting · enrolled screens and permissions only · voice and microphone off" : "Attended hosting · viewing and input require separate approval" : "Remote session · only this app's focused viewer can send keyboard/mouse input";
            // The snapshot sends only whether an owner credential is valid or remembered, never
            // the key itself. The pending file id is formatted as 32 hex digits with no dashes.
            Post(new{type="state",account=AccountState(),updates=UpdateState(),windowsSession=WindowsSessionState(),ownPin=session.OwnPin,machine=Environment.MachineName,devices=settings.Devices.Select(d=>new{name=d.Name,pin=d.Pin}).ToArray(),gateway=settings.Gateway,closeToTray=settings.CloseToTray ?? true,hasOwnerCredential=SessionInvitation.ValidKey(ownerKey),rememberedCredential=!string.IsNullOrEmpty(settings.OwnerCredential),busy=busy,chatAvailable=session.ChatAvailable,chatEpoch=session.ChatEpoch,localDisplays=localDisplays.Select(value=>new{id=value.Id,label=value.Label,width=value.Bounds.Width,height=value.Bounds.Height}).ToArray(),sharedDisplayIds=sharedDisplayIds,sharedDisplays=session.SharedDisplays,sharedDisplayDescription=session.SharedDisplayDescription,displaySelection=session.DisplaySelection,displayEpoch=session.DisplayEpoch,pendingFile=session.PendingFile==null?null:new{id=session.PendingFile.Id.ToString("N"),name=session.PendingFile.Name,length=session.PendingFile.Length,digest=session.PendingFile.Digest},fileStatus=session.FileStatus,fileBusy=session.FileBusy,preparedFile=preparedFile==null?null:new{name=preparedFile.Name,length=preparedFile.Length},displayQuality=session.Quality,viewerZoom=settings.ViewerZoom,viewerFullscreen=viewer!=null,unattendedSession=session.Unattended,accessProfile=session.AccessProfile,refreshMilliseconds=session.RefreshMilliseconds,frameBytes=session.FrameBytes,filesAllowed=session.FilesAllowed,clipboardAllowed=session.ClipboardAllowed,active=session.Active,hosting=session.Hosting,viewing=session.Viewing,desktopPaused=session.DesktopPaused,frameFresh=session.FrameFresh,frameAvailable=session.FrameAvailable,control=session.Control,clipboard=session.Clipboard,clipboardBusy=session.ClipboardBusy,clipboardStatus=session.ClipboardStatus,status=session.Status,peerName=session.PeerName,peerPin=session.PeerPin,pendingId=session.PendingId,pendingScope=session.PendingScope,pendingMask=session.PendingMask,invitation=invitation,invitationExpires=invitationExpires.ToString("o"),voice=session.Voice,microphone=session.Microphone,microphoneSending=session.MicrophoneSending,voiceListening=voiceListening,voiceTarget=voiceTarget,voiceCountdown=countdown,requestPending=session.RequestPending,speechLanguages=speechLanguages,microphoneAvailable=PcmCapture.Available,activity=activity.ToArray()});
        }
        /// <summary>
        /// A repeat renderer exit while recovery is queued is ignored. Only the first renderer exit
        /// is recoverable; any other kind of failure goes straight to Unavailable. FailClosed
        /// receives the session stop, a report that knows which path was chosen, and a fallback
        /// that exits the process with code 1.
        /// </summary>
        private void HandleInterfaceProcessFailure(CoreWebView2 core,CoreWebView2ProcessFailedKind kind){
            if(IsDisposed || Disposing || accountClosing || interfaceState==InterfaceState.Unavailable)return;
            if(interfaceState==InterfaceState.RecoveryQueued && kind==CoreWebView2ProcessFailedKind.RenderProcessExited)return;
            var recover=kind==CoreWebView2ProcessFailedKind.RenderProcessExited && !rendererRecoveryAttempted;
            interfaceState=recover?InterfaceState.RecoveryQueued:InterfaceState.Unavailable;
            if(recover)rendererRecoveryAttempted=true;
            UiFailurePolicy.FailClosed(EndSession,new ProcessFailureContext{recover=recover,owner=this,core=core,kind=kind}.ReportFailure,delegate{Environment.Exit(1);});
        }
        /// <summary>
        /// Runs only from RecoveryQueued, so a second call does nothing. A suspended core is
        /// resumed before navigating, and any InvalidOperationException or COMException gives up on
        /// the interface.
        /// </summary>
        private void BeginInterfaceRecovery(CoreWebView2 core){
            if(interfaceState!=InterfaceState.RecoveryQueued)return;
            interfaceState=InterfaceState.Recovering;
            try{
                web.Visible=true;
                if(core.IsSuspended)core.Resume();
                core.Navigate(Origin);
            }catch(InvalidOperationException){ShowInterfaceUnavailable();}
            catch(COMException){ShowInterfaceUnavailable();}
        }
        /// <summary>
        /// Returns quietly until both flags are set, so it can be called after each of the two
        /// events, in either order.
        /// </summary>
        private void CompleteInterfaceRecovery(){
            if(interfaceState!=InterfaceState.Recovering || !recoveryNavigationComplete || !recoveryReadyMessage)return;
            interfaceRecoveryTimer.Stop();Log("Oracle restored its interface. Remote access remains off.");FinishInterfaceReady();
        }
        /// <summary>
        /// The state is set to Ready first, so the PushState and page messages that follow pass the
        /// Local() check. Automatic update checks run unless they were explicitly turned off.
        /// </summary>
        private void FinishInterfaceReady(){
            interfaceState=InterfaceState.Ready;interfaceNotice.Visible=false;PushState();PollAccount();
            if(settings.AutomaticUpdateChecks ?? true)CheckUpdates();
        }
        private void ShowInterfaceNotice(string message){interfaceNoticeText.Text=message;interfaceNotice.Visible=true;interfaceNotice.BringToFront();}
        /// <summary>
        /// Hides the WebView at once but disposes it later through Ui. It is disposed only if the
        /// state is still Unavailable by then.
        /// </summary>
        private void ShowInterfaceUnavailable(){
            interfaceRecoveryTimer.Stop();
            interfaceState=InterfaceState.Unavailable;
            ShowInterfaceNotice("Oracle's interface is unavailable. All access is off. Exit and reopen Oracle to try again.");
            web.Visible=false;
            Ui(delegate{if(interfaceState==InterfaceState.Unavailable && !web.IsDisposed)web.Dispose();});
        }
        /// <summary>
        /// Marks the state Unavailable before EndSession, so no snapshot is posted to the failing
        /// page.
        /// </summary>
        internal void StopAfterInterfaceFailure(){interfaceState=InterfaceState.Unavailable;EndSession();}
        internal void ReportInterfaceFailure(){Log("An interface problem stopped all access.");ShowInterfaceUnavailable();}
        /// <summary>
        /// Unlike EndSession, this leaves unattended access and the saved AccessRequestsAllowed
        /// value untouched, and it passes true to StopAccountConnection.
        /// </summary>
        private void DisconnectSession() {
            Log("Disconnect requested locally. Saved access settings are preserved.");
            preparedFile=null;
            StopAccountConnection(true);
            StopVoice(false);
            invitation=null;pendingJoin=null;session.Stop();PushState();
        }
        /// <summary>
        /// Blocks in memory first, then saves AccessRequestsAllowed=false. A failed save is only
        /// logged, because blocking has already taken effect for this run.
        /// </summary>
        private void EndSession() {
            if(session.Active || accountRequestId!=null || accountConnecting) Log("Block all access requested locally.");
            preparedFile=null;
            PauseUnattendedLocally();
            StopAccountConnection(false);
            StopVoice(false);
            invitation=null;pendingJoin=null;session.Stop();
            settings.AccessRequestsAllowed=false;try{store.Save(settings);}catch{Log("Access is blocked for this run, but Windows could not save the choice. Keep Oracle closed until settings storage is available.");}
            PushState();
        }
        /// <summary>
        /// DisplayProfile.For runs before anything changes, so if it throws, settings stay
        /// untouched. Hosts cannot choose quality. If saving fails, the previous value is restored
        /// and the error rethrown before the session is changed.
        /// </summary>
        private void SetDisplayQuality(DisplayQuality quality) {
            DisplayProfile.For(quality);
            if(session.Hosting) throw new InvalidOperationException("Choose quality on the controller.");
            var previous=settings.DisplayQuality;settings.DisplayQuality=(int)quality;
            try{store.Save(settings);}catch{settings.DisplayQuality=previous;throw;}
            session.SetDisplayQuality(quality);
        }
        /// <summary>
        /// ViewerZoom.Validate runs first, so a rejected percentage changes nothing.
        /// </summary>
        private void SetViewerZoom(int percent) {ViewerZoom.Validate(percent);session.Release();settings.ViewerZoom=percent;store.Save(settings);if(viewer!=null)viewer.SetZoom(percent);PushState();}
        /// <summary>
        /// Turning fullscreen off just closes any viewer. A second request activates the existing
        /// viewer instead of opening another. Opening needs a live remote view and a stored frame,
        /// so the new window never starts blank.
        /// </summary>
        private void SetViewerFullscreen(bool enabled) {
            if(!enabled){if(viewer!=null)viewer.Close();PushState();return;}
            if(viewer!=null){viewer.Activate();return;}
            if(!session.Active || !session.Viewing || session.Hosting || !session.FrameAvailable || latestFrame==null) throw new InvalidOperationException("Start a live viewing session before opening the remote screen full screen.");
            session.Release();var window=new ViewerFullscreenWindow(session,Screen.FromHandle(Handle),settings.ViewerZoom,SetViewerZoom,SetDisplayQuality,DisconnectSession,EndSession,delegate{Ui(delegate{if(voiceTarget=="remote" && voiceListening && !RemoteInputFocused) StopVoice(true);});});
            // The FormClosed handler clears the field and posts state, so the page's
            // viewerFullscreen flag follows the window whichever way it closes.
            window.ApplyAppearance(viewerAppearance,viewerPalette);viewer=window;window.FormClosed+=delegate{viewer=null;PushState();};window.ShowFrame(latestFrame);window.UpdateSession();window.Show(this);PushState();
        }
        /// <summary>
        /// Registers the shortcut only once; the modifier and key values give the Ctrl + Shift +
        /// F10 combination named in the error. If registration fails, microphone use cannot start.
        /// </summary>
        private void EnsureAudioStopKey() {
            if(!hotkey) {
                if(!RegisterHotKey(Handle,StopAudioHotkey,0x0002|0x0004|0x4000,0x79))
                    throw new InvalidOperationException("Ctrl + Shift + F10 is unavailable. Release that shortcut in the other app before starting microphone use.");
                hotkey=true;
            }
        }
        /// <summary>
        /// Shows the notice while any capture or sending is active, and rebuilds its text each
        /// time. For example, local listening with microphone sending gives "Voice input → This PC
        /// · Voice chat → host speakers". When nothing is active, the notice closes and the
        /// shortcut is released.
        /// </summary>
        private void UpdateAudioNotice(){
            bool active=voiceListening || countdown>0 || session.MicrophoneSending;
            if(active){
                if(audioNotice==null || audioNotice.IsDisposed){audioNotice=new AudioPrivacyWindow(StopMicrophoneUse);audioNotice.Show();}
                audioNotice.UpdateStatus(countdown>0?"Choose a local input field · "+countdown+" seconds":(voiceListening?"Voice input → "+(voiceTarget=="local"?"This PC":"Connected PC"):"")+(session.MicrophoneSending?(voiceListening?" · ":"")+"Voice chat → host speakers":""));
            } else {
                if(audioNotice!=null){audioNotice.CloseSilently();audioNotice=null;}
                if(hotkey){UnregisterHotKey(Handle,StopAudioHotkey);hotkey=false;}
            }
        }
        /// <summary>
        /// Safe to call repeatedly: each resource is released only if present, and its field is
        /// cleared. Pass notify=false when the caller posts state itself.
        /// </summary>
        private void StopVoice(bool notify) {
            System.Threading.Interlocked.Increment(ref voiceRun);
            voiceListening=false;
            if(localVoiceWatch!=null){localVoiceWatch.Dispose();localVoiceWatch=null;}
            countdown=0;
            if(voiceCountdown!=null){voiceCountdown.Stop();voiceCountdown.Dispose();voiceCountdown=null;}
            var active=speech;speech=null;if(active!=null)active.Dispose();
            if(localTarget!=null){localTarget.Dispose();localTarget=null;}
            if(notify)PushState();
        }
        /// <summary>
        /// Used by the stop shortcut and the audio notice: it ends local dictation, stops sending
        /// the microphone, then updates the page.
        /// </summary>
        private void StopMicrophoneUse(){StopVoice(false);session.StopMicrophone();PushState();}
    }
}
