using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Ralbenex.Oracle.Transport
{
    public sealed class HostEngine : IDisposable
    {
        /// <summary>
        /// Result codes sent in clipboard replies.
        /// </summary>
        private const byte ClipboardOk=0;
        private const byte ClipboardInvalid=1;
        private const byte ClipboardUnavailable=2;

        private readonly bool chatAllowed;
        private long receivedChatPoll;
        private bool fileTurn;
        private readonly X509Certificate2 identity;
        private readonly string pin;
        private readonly IDesktopAdapter desktop;
        private readonly Func<string,PermissionScope,CancellationToken,bool> consent;
        private readonly IPcmSpeaker speaker;
        private readonly Action<string> notify;
        private readonly Timer watchdog;
        private TcpListener listener;
        private TcpClient client;
        private RelayStream relay;
        private LiveSession session;
        private bool stopped;
        private long controlRevision;
        private bool pointerConflict;
        private readonly bool fileTransfersAllowed;
        private readonly bool trustedClipboardAllowed;
        private readonly bool savedPermissions;
        private readonly Func<bool> authorityCurrent;
        private readonly SessionChatOutbox chatOutbox=new SessionChatOutbox();
        private readonly SessionChatLimit chatInboxLimit=new SessionChatLimit();
        public readonly FileTransferPeer Files=new FileTransferPeer();
        private readonly object gate=new object();
        /// <summary>
        /// Indexed by PermissionScope value, so the six slots cover scopes 0 to 5.
        /// </summary>
        private readonly long[] scopeRevision=new long[6];
        private readonly CancellationTokenSource cancellation=new CancellationTokenSource();
        private readonly Stopwatch listenLifetime=Stopwatch.StartNew();

        public Action ChatAvailabilityChanged { get; set; }
        public Action<string> ChatReceived { get; set; }
        public Action<string> ChatSent { get; set; }

        private bool AvailableChatUnderGate
        {
            get
            {
                // Chat stays unavailable until the peer's first valid poll, and while the desktop
                // is paused.
                return !stopped
                    && receivedChatPoll > 0
                    && session != null
                    && session.IsActive
                    && !session.DesktopPaused;
            }
        }

        public bool ChatAvailable
        {
            get
            {
                lock (gate) return AvailableChatUnderGate;
            }
        }

        public bool TryQueueChat(string text)
        {
            lock (gate)
            {
                // Messages are queued only while chat is available.
                return AvailableChatUnderGate && chatOutbox.TryQueue(text);
            }
        }

        private void NotifyChatAvailability()
        {
            var changed = ChatAvailabilityChanged;
            if (changed != null) changed();
        }

        private void HandleChatPoll(Packet packet, Stream stream)
        {
            Guid id = Guid.Empty;
            long request = 0;
            string incoming = null;
            try
            {
                Wire.Decode(packet.Data, r =>
                {
                    id = new Guid(r.ReadBytes(16));
                    request = r.ReadInt64();
                    incoming = SessionChat.ReadText(r);
                });
            }
            finally
            {
                // The decoded buffer is wiped even when decoding throws.
                Array.Clear(packet.Data, 0, packet.Data.Length);
            }
            bool wasChatAvailable;
            SessionChatResult result;
            string outgoing = null;
            lock (gate)
            {
                // Each poll must carry exactly the previous number plus one. A replayed, skipped
                // or foreign poll throws, and the session then ends through RunConnection.
                if (!chatAllowed || stopped || session == null || !session.IsActive ||
                    id != session.Id || request != receivedChatPoll + 1)
                    throw new InvalidDataException("Invalid chat session or order.");
                // The first in-order poll is what makes chat available, so the availability change
                // is raised only once, on that transition.
                wasChatAvailable = receivedChatPoll == 0;
                receivedChatPoll = request;
                if (!AvailableChatUnderGate) result = SessionChatResult.Unavailable;
                else
                {
                    result = incoming != null && !chatInboxLimit.Allow()
                        ? SessionChatResult.Limited : SessionChatResult.Accepted;
                    outgoing = chatOutbox.Take();
                }
            }
            // Raised after the gate is released.
            if (wasChatAvailable) NotifyChatAvailability();
            var displayedIncoming = ChatReceived;
            // Handlers run outside the gate, so availability is checked again. A stop or pause
            // that lands in between suppresses display of the message.
            if (incoming != null && result == SessionChatResult.Accepted &&
                displayedIncoming != null && ChatAvailable) displayedIncoming(incoming);
            byte[] reply = Wire.Encode(w =>
            {
                w.Write(id.ToByteArray());
                w.Write(request);
                w.Write((byte)result);
                SessionChat.WriteText(w, outgoing);
            });
            try { Wire.Send(stream, MessageType.ChatReply, reply); }
            finally { Array.Clear(reply, 0, reply.Length); }
            var displayedOutgoing = ChatSent;
            if (outgoing != null && displayedOutgoing != null && ChatAvailable)
                displayedOutgoing(outgoing);
        }

        public int DisplaySelection { get; private set; }

        public DisplayQuality Quality { get; private set; }

        public long DisplayEpoch { get; private set; }

        public SharedDisplay[] SharedDisplays
        {
            get
            {
                // Without a display adapter, a single 1280x720 display with id 1 is reported.
                var provider = desktop as IDisplayDesktopAdapter;
                return provider == null
                    ? new[] { new SharedDisplay { Id = 1, Label = "Primary display", Width = 1280, Height = 720 } }
                    : provider.SharedDisplays;
            }
        }

        public Func<string, int, CancellationToken, int> ChecklistConsent { get; set; }

        public HostEngine(X509Certificate2 identity,string pin,IDesktopAdapter desktop,
            Func<string,PermissionScope,CancellationToken,bool> consent,Action<string> notify,
            IPcmSpeaker speaker)
            : this(identity,pin,desktop,consent,notify,speaker,true,null,false,false,false) {}

        public HostEngine(X509Certificate2 identity,string pin,IDesktopAdapter desktop,
            Func<string,PermissionScope,CancellationToken,bool> consent,Action<string> notify,
            IPcmSpeaker speaker,bool fileTransfersAllowed,Func<bool> authorityCurrent,
            bool trustedClipboardAllowed,bool savedPermissions)
            : this(identity, pin, desktop, consent, notify, speaker, fileTransfersAllowed,
                authorityCurrent, trustedClipboardAllowed, savedPermissions, false) {}

        public HostEngine(
            X509Certificate2 identity,string pin,IDesktopAdapter desktop,
            Func<string,PermissionScope,CancellationToken,bool> consent,Action<string> notify,
            IPcmSpeaker speaker,bool fileTransfersAllowed,Func<bool> authorityCurrent,
            bool trustedClipboardAllowed=false,bool savedPermissions=false,bool chatAllowed=false)
        {
            this.fileTransfersAllowed=fileTransfersAllowed;
            this.authorityCurrent=authorityCurrent;
            this.trustedClipboardAllowed=trustedClipboardAllowed;
            this.savedPermissions=savedPermissions;
            // Chat exists only in attended sessions. Passing an authority callback disables it
            // regardless of the flag.
            this.chatAllowed=chatAllowed && authorityCurrent==null;
            DisplaySelection=1;
            DisplayEpoch=1;
            this.identity=identity;
            this.pin=Identity.NormalizePin(pin);
            this.desktop=desktop;
            this.consent=consent;
            this.notify=notify;
            this.speaker=speaker;
            // Liveness is checked every 100 ms, starting 100 ms after construction.
            watchdog=new Timer(CheckLiveness,null,100,100);
        }

        public int Start(IPAddress bind,int port)
        {
            if (!PrivateAddress(bind))
                throw new ArgumentException("Bind only to loopback or an explicit private LAN/VPN IPv4 address.");
            lock(gate)
            {
                // Each host serves one session. After Start, StartRelay or Stop a new instance is
                // required.
                if (stopped || listener!=null || relay!=null) throw new InvalidOperationException("Create a new host for a new session.");
                listener=new TcpListener(bind,port);
                // A backlog of one. Run accepts a single connection.
                listener.Start(1);
                int actual=((IPEndPoint)listener.LocalEndpoint).Port;
                new Thread(Run){IsBackground=true}.Start();
                return actual;
            }
        }

        public static bool PrivateAddress(IPAddress address)
        {
            if(address.AddressFamily!=AddressFamily.InterNetwork)return false;
            byte[]b=address.GetAddressBytes();
            return b[0]==127 || b[0]==10 || (b[0]==172 && b[1]>=16 && b[1]<=31) || (b[0]==192 && b[1]==168);
        }

        public void StartRelay(Uri endpoint,string token)
        {
            RelayStream.ValidateEndpoint(endpoint);
            lock(gate)
            {
                if (stopped || listener!=null || relay!=null) throw new InvalidOperationException("Create a new host for a new session.");
                relay=new RelayStream();
                new Thread(()=>RunConnection(()=>{relay.Connect(endpoint,token,true);return relay;})){IsBackground=true}.Start();
            }
        }

        public void RevokeControl()
        {
            lock(gate)
            {
                // Bumping the revision voids any control prompt still open. Clearing the flag
                // keeps a local revoke from being treated as a pointer conflict.
                controlRevision++;pointerConflict=false;
                if(session!=null)session.SetControl(false);
                desktop.ReleaseAll();
            }
            notify("Control revoked locally. Viewing only; voice and microphone remain off.");
        }

        public void RevokePermission(PermissionScope scope)
        {
            if(scope==PermissionScope.Control)
            {
                RevokeControl();
                return;
            }
            // Only these three scopes have revocation handling here. Other values throw.
            if(scope!=PermissionScope.Voice && scope!=PermissionScope.Microphone &&
                scope!=PermissionScope.Clipboard)
                throw new ArgumentOutOfRangeException("scope");
            lock(gate)
            {
                // The revision bump voids any pending prompt for this scope.
                scopeRevision[(int)scope]++;
                if(session!=null)session.SetPermission(scope,false);
                if(scope==PermissionScope.Voice)desktop.ReleaseAll();
                if(scope==PermissionScope.Microphone && speaker!=null)speaker.Stop();
            }
            notify(scope==PermissionScope.Voice?"Voice input revoked locally.":
                scope==PermissionScope.Microphone?"Microphone voice chat revoked locally.":
                "Clipboard text revoked locally.");
        }

        private bool Ask(PermissionScope scope)
        {
            lock(gate)
            {
                if(stopped)return false;
                if(session!=null)session.AwaitConsent(true);
            }
            try
            {
                // Authority is checked before the dialog. Cancellation is checked after it, so a
                // Stop during the prompt denies even an accepted request.
                return (authorityCurrent==null || authorityCurrent()) && consent(pin,scope,cancellation.Token) && !cancellation.IsCancellationRequested;
            }
            finally
            {
                lock(gate)
                {
                    // Cleared in finally so a throwing consent callback cannot leave the session
                    // stuck awaiting consent.
                    if(session!=null)session.AwaitConsent(false);
                }
            }
        }

        private void CheckLiveness(object unused)
        {
            bool expired;
            lock(gate)
            {
                // Expiry is triggered by lost authority, an inactive session, or ten minutes since
                // construction. The clock starts in the constructor, so waiting for a connection
                // and for consent counts toward the limit.
                expired=!stopped && ((((authorityCurrent!=null && !authorityCurrent()) ||
                    (session!=null && !session.IsActive))) ||
                    listenLifetime.Elapsed>=TimeSpan.FromMinutes(10));
            }
            if(expired)
            {
                notify(listenLifetime.Elapsed>=TimeSpan.FromMinutes(10)
                    ? "Watchdog: ten-minute host limit reached." : "Watchdog: session inactive or expired; input released.");
                // Stop is called after leaving the gate. It returns early if already stopped, so
                // repeated ticks are harmless.
                Stop();
            }
        }

        public void PauseForWindowsSession()
        {
            PauseDesktop(new DesktopFailureException(DesktopFailureCode.ProtectedDesktop,0));
        }

        private bool PauseDesktop(DesktopFailureException failure)
        {
            // Only protected-desktop failures pause. Any other failure returns false, the caller
            // rethrows, and the session ends.
            if(!failure.IsProtectedDesktopPause)return false;
            lock(gate)
            {
                if(stopped || session==null || !session.IsActive)return false;
                // The pause side effects run only when the call reports a change, so repeated
                // failures do not bump the epoch again.
                if(session.SetDesktopPaused(true))
                {
                    // The new epoch invalidates input addressed to the display as it was before
                    // the pause. Queued chat and audio are dropped with it.
                    DisplayEpoch++;
                    chatOutbox.Clear();
                    desktop.ReleaseAll();
                    if(speaker!=null)speaker.Stop();
                    NotifyChatAvailability();
                    notify("Windows verification in progress. Display and input paused; complete verification locally.");
                }
            }
            return true;
        }

        private byte[] Status()
        {
            lock(gate)
            {
                // Thrown as an IOException so an ended session is treated as an ordinary closure.
                if(stopped || session==null || !session.IsActive)
                    throw new IOException("Session ended.");
                return Wire.Encode(w=>
                {
                    w.Write(session.Id.ToByteArray());
                    w.Write(session.HasControl);
                    w.Write(session.VoiceCommandsAllowed);
                    w.Write(session.MicrophoneForwardingAllowed);
                    w.Write(session.ControlEpoch);
                    w.Write(session.VoiceEpoch);
                    w.Write(session.MicrophoneEpoch);
                    w.Write(DisplayEpoch);
                    w.Write(session.ClipboardAllowed);
                    w.Write(session.ClipboardEpoch);
                });
            }
        }

        private void ClipboardOperation(Packet packet,Stream stream)
        {
            Guid id=Guid.Empty;long next=0,epoch=0;string text=null;
            Wire.Decode(packet.Data,r=>
            {
                byte[] raw=r.ReadBytes(16);
                if(raw.Length!=16)throw new InvalidDataException();
                id=new Guid(raw);next=r.ReadInt64();epoch=r.ReadInt64();
                text=packet.Type==MessageType.ClipboardWrite
                    ? ClipboardText.Read(r) : null;
            });
            byte result=ClipboardInvalid;string read=null;
            lock(gate)
            {
                if(stopped || session==null || id!=session.Id)
                    throw new InvalidDataException("Clipboard session invalid.");
                IClipboardDesktopAdapter provider=desktop as IClipboardDesktopAdapter;
                // Attended sessions may always use the clipboard once approved. Unattended
                // sessions need the trusted-clipboard option and authority that is still current.
                if((authorityCurrent==null || (trustedClipboardAllowed && authorityCurrent()))
                    && provider!=null &&
                    session.AuthorizeClipboard(id,next,epoch))
                {
                    try
                    {
                        if(packet.Type==MessageType.ClipboardRead)read=ClipboardText.Validate(
                            provider.ReadClipboardText());
                        else provider.WriteClipboardText(text);
                        result=ClipboardOk;
                    }
                    catch(IOException) { result=ClipboardUnavailable; }
                    catch(InvalidDataException) { result=ClipboardUnavailable; }
                }
            }
            // Clipboard text is returned only on a successful read. Every other outcome sends only
            // the result code.
            if(result==ClipboardOk && packet.Type==MessageType.ClipboardRead)
                Wire.Send(stream,MessageType.ClipboardText,Wire.Encode(w=>
                {
                    w.Write(Status());ClipboardText.Write(w,read);
                }));
            else Wire.Send(stream,MessageType.ClipboardReply,Wire.Encode(w=>
            {
                w.Write(Status());w.Write(result);
            }));
        }

        private void Run()
        {
            RunConnection(()=>
            {
                TcpClient opened=listener.AcceptTcpClient();
                lock(gate)
                {
                    // A stop that happens while waiting in accept closes the accepted socket at
                    // once.
                    if(stopped)
                    {
                        opened.Close();
                        throw new IOException("Host stopped.");
                    }
                    client=opened;
                }
                // Disables Nagle for the small request-reply messages.
                client.NoDelay=true;
                return client.GetStream();
            });
        }

        private void RunConnection(Func<Stream> open)
        {
            SslStream tls=null;
            try
            {
                tls=Identity.OpenTls(open(),identity,pin,true);
                var hello=Wire.Read(tls);
                // The hello message must be exactly a four-byte version number equal to 5.
                if(hello.Type!=MessageType.Hello||hello.Data.Length!=4||BitConverter.ToInt32(hello.Data,0)!=5)
                    throw new InvalidDataException("Unsupported protocol.");
                notify("Peer certificate verified by TLS. Waiting for local viewing consent; no capture yet.");
                if(!Ask(PermissionScope.View)) throw new IOException("Viewing denied or timed out.");
                // The session object exists only after viewing consent. A stop during the prompt
                // returns here, and the finally block still runs Stop.
                lock(gate){if(stopped)return;session=new LiveSession(pin,TimeSpan.FromMinutes(10),TimeSpan.FromSeconds(8),chatAllowed);}
                Wire.Send(tls,MessageType.Hello,Wire.Encode(writer=>
                {
                    writer.Write(Status());
                    SharedDisplay.WriteList(writer,SharedDisplays);
                }));
                notify("LIVE viewing — authenticated pinned peer. Keyboard/mouse off. Voice/microphone off.");
                bool first=true;
                while(!cancellation.IsCancellationRequested)
                {
                    byte[] latestFrame=null;
                    var request=Wire.Read(tls);
                    // Every request rechecks liveness and authority, then refreshes the idle
                    // clock.
                    lock(gate){if(stopped||session==null||!session.IsActive||(authorityCurrent!=null&&!authorityCurrent()))throw new IOException("Session expired.");session.Touch();}
                    if(request.Type==MessageType.Stop){Wire.RequireEmpty(request);break;}
                    if(request.Type==MessageType.ChatPoll)
                    {
                        HandleChatPoll(request,tls);
                    }
                    else if(request.Type==MessageType.RequestPermissions)
                    {
                        if(request.Data.Length!=1)throw new InvalidDataException("Invalid checklist.");
                        int selected=PermissionBatch.Validate(request.Data[0]);
                        int allowed=selected;
                        // Snapshot the revision for each checklist bit before the dialog opens.
                        // Bit i maps to scope i+2: slot 0 is controlRevision and slots 1 to 3 are
                        // scopeRevision[3] to [5]. For example, bit 8 (i=3) is scope 5, clipboard,
                        // tracked by scopeRevision[5].
                        long[] revisions=new long[4];
                        lock(gate)
                        {
                            for(int i=0;i<revisions.Length;i++)
                                revisions[i]=i==0?controlRevision:scopeRevision[i+2];
                            // Control is offered only when it is not already held. In unattended
                            // mode it is offered only before any revoke. With saved permissions, a
                            // revoked control comes back only when a pointer conflict caused the
                            // revoke.
                            bool controlOffered=!session.HasControl &&
                                (authorityCurrent==null || controlRevision<=0) &&
                                (!(savedPermissions && controlRevision>0) || pointerConflict);
                            if(!controlOffered)
                                allowed&=~PermissionBatch.Control;
                            // Voice and microphone are never offered through the checklist in
                            // unattended mode.
                            if(session.VoiceCommandsAllowed || authorityCurrent!=null)
                                allowed&=~PermissionBatch.Voice;
                            if(session.MicrophoneForwardingAllowed || speaker==null ||
                                !speaker.Available || authorityCurrent!=null)
                                allowed&=~PermissionBatch.Microphone;
                            // With saved permissions, clipboard is not offered again once it has
                            // been revoked.
                            bool clipboardOffered=!session.ClipboardAllowed && desktop is IClipboardDesktopAdapter &&
                                (authorityCurrent==null || trustedClipboardAllowed) &&
                                (!savedPermissions || scopeRevision[(int)PermissionScope.Clipboard]<=0);
                            if(!clipboardOffered)
                                allowed&=~PermissionBatch.Clipboard;
                            // Held input is released, and the session is marked as awaiting
                            // consent, before the host user sees the checklist.
                            session.AwaitConsent(true);desktop.ReleaseAll();
                        }
                        int granted=0;
                        // Subset limits the answer to what was offered, so the dialog cannot grant
                        // an item removed from the mask above. Authority is rechecked just before
                        // the dialog opens.
                        try{if(allowed!=0 && ChecklistConsent!=null && (authorityCurrent==null || authorityCurrent()))granted=PermissionBatch.Subset(allowed,ChecklistConsent(pin,allowed,cancellation.Token));}
                        finally{lock(gate){if(session!=null)session.AwaitConsent(false);}}
                        lock(gate)
                        {
                            long[] current=new long[4];
                            for(int i=0;i<current.Length;i++)
                                current[i]=i==0?controlRevision:scopeRevision[i+2];
                            // Items whose revision moved while the dialog was open, such as a
                            // local revoke during the prompt, are dropped here. Approval therefore
                            // never overrides a revoke that happened after the prompt was shown.
                            granted=PermissionBatch.Current(selected,granted,revisions,current);
                            // Clear the conflict flag only when control was offered and no revoke
                            // happened during the dialog. A fresh conflict raised meanwhile stays
                            // set.
                            if((allowed&PermissionBatch.Control)!=0 && revisions[0]==controlRevision)pointerConflict=false;
                            // If the session ended, was cancelled or lost authority while the
                            // dialog was open, every grant is discarded.
                            if(stopped || cancellation.IsCancellationRequested || !session.IsActive ||
                                (authorityCurrent!=null && !authorityCurrent()))granted=0;
                            for(int i=0;i<4;i++)
                                if((granted&(1<<i))!=0)
                                    session.SetPermission((PermissionScope)(i+2),true);
                        }
                        if((granted&PermissionBatch.Control)!=0)notify("LIVE keyboard/mouse approved locally.");
                        if((granted&PermissionBatch.Voice)!=0)notify("LIVE voice input approved locally.");
                        if((granted&PermissionBatch.Microphone)!=0)notify("LIVE microphone voice chat approved locally.");
                        if((granted&PermissionBatch.Clipboard)!=0)notify("LIVE clipboard text approved locally.");
                        notify("Permission checklist reviewed. Only selected items were approved.");
                        Wire.Send(tls,MessageType.Status,Status());
                    }
                    else if(request.Type==MessageType.RequestControl)
                    {
                        Wire.RequireEmpty(request);
                        bool granted;long revision;bool conflict;
                        lock(gate){granted=session.HasControl;revision=controlRevision;conflict=pointerConflict;}
                        if(!granted)
                        {
                            // After a pointer-conflict revoke in an attended session with saved
                            // permissions, re-approval goes through the checklist with mask 1
                            // instead of the single-scope prompt.
                            if(conflict && savedPermissions && authorityCurrent==null)
                            {
                                lock(gate)session.AwaitConsent(true);
                                try{granted=ChecklistConsent!=null && PermissionBatch.Subset(PermissionBatch.Control,ChecklistConsent(pin,PermissionBatch.Control,cancellation.Token))==PermissionBatch.Control && !cancellation.IsCancellationRequested;}
                                finally{lock(gate)session.AwaitConsent(false);}
                            }
                            else
                                granted=((authorityCurrent==null && !savedPermissions) || revision<=0) && Ask(PermissionScope.Control);
                            lock(gate)
                            {
                                // The grant holds only if no revoke happened while the prompt was
                                // open. The revision comparison enforces this.
                                granted=granted && revision==controlRevision && !stopped && session.IsActive;
                                if(revision==controlRevision)pointerConflict=false;
                                if(!stopped)session.SetControl(granted);
                            }
                            notify(granted?
                                (authorityCurrent==null?
                                    "LIVE keyboard/mouse approved locally. Voice/microphone off." :
                                    "LIVE keyboard/mouse authorized by enrolled unattended policy. Voice/microphone off.")
                                : "Control denied. Viewing only.");
                        }
                        Wire.Send(tls,MessageType.Status,Status());
                    }
                    else if(request.Type==MessageType.RequestClipboard)
                    {
                        Wire.RequireEmpty(request);
                        long revision;
                        lock(gate)revision=scopeRevision[(int)PermissionScope.Clipboard];
                        bool granted=(authorityCurrent==null || trustedClipboardAllowed) &&
                            (!savedPermissions || revision<=0) && desktop is IClipboardDesktopAdapter &&
                            Ask(PermissionScope.Clipboard);
                        lock(gate)
                        {
                            // The same revision check applies to clipboard approval.
                            granted=granted && revision==scopeRevision[(int)PermissionScope.Clipboard] && !stopped &&
                                session.IsActive;
                            if(!stopped)session.SetPermission(PermissionScope.Clipboard,granted);
                        }
                        notify(granted?"LIVE clipboard text approved locally.":
                            "Clipboard text declined or unavailable.");
                        Wire.Send(tls,MessageType.Status,Status());
                    }
                    else if(request.Type==MessageType.ClipboardRead ||
                        request.Type==MessageType.ClipboardWrite)
                    {
                        ClipboardOperation(request,tls);
                    }
                    else if(request.Type==MessageType.RequestVoice ||
                        request.Type==MessageType.RequestMicrophone)
                    {
                        Wire.RequireEmpty(request);
                        PermissionScope scope=request.Type==MessageType.RequestVoice
                            ? PermissionScope.Voice : PermissionScope.Microphone;
                        // Voice needs no device. The microphone needs an available speaker.
                        bool available=scope==PermissionScope.Voice ||
                            (speaker!=null && speaker.Available);
                        long revision;
                        lock(gate)revision=scopeRevision[(int)scope];
                        bool granted=available && Ask(scope);
                        lock(gate)
                        {
                            // The prompt's answer is discarded if this scope was revoked while the
                            // prompt was open.
                            granted=granted && revision==scopeRevision[(int)scope] &&
                                !stopped && session.IsActive;
                            if(!stopped)session.SetPermission(scope,granted);
                        }
                        notify(granted?(scope==PermissionScope.Voice?
                            "LIVE voice input approved locally.":
                            "LIVE microphone voice chat approved locally."):
                            (scope==PermissionScope.Voice?"Voice input denied.":
                            "Microphone voice chat denied or unavailable."));
                        Wire.Send(tls,MessageType.Status,Status());
                    }
                    else if(request.Type==MessageType.RevokeScope)
                    {
                        if(request.Data.Length!=1 ||
                            request.Data[0]<(byte)PermissionScope.Control ||
                            request.Data[0]>(byte)PermissionScope.Clipboard)
                            throw new InvalidDataException("Invalid permission scope.");
                        RevokePermission((PermissionScope)request.Data[0]);
                        Wire.Send(tls,MessageType.Status,Status());
                    }
                    else if(request.Type==MessageType.Voice)
                    {
                        Guid id=Guid.Empty;long sequence=0,epoch=0,displayEpoch=0;VoiceInput voice=null;
                        Wire.Decode(request.Data,r=>{byte[] raw=r.ReadBytes(16);
                            if(raw.Length!=16)throw new InvalidDataException();
                            id=new Guid(raw);sequence=r.ReadInt64();epoch=r.ReadInt64();displayEpoch=r.ReadInt64();
                            voice=VoiceInput.Read(r);});
                        lock(gate)
                        {
                            if(stopped || id!=session.Id) throw new InvalidDataException("Voice session invalid.");
                            // Input aimed at an earlier display epoch (a previous display
                            // selection or pause) is not applied. Any held keys or buttons are
                            // released instead.
                            if(displayEpoch!=DisplayEpoch) desktop.ReleaseAll();
                            else if(session.VoiceEpoch==0 || (session.VoiceCommandsAllowed && epoch==session.VoiceEpoch))
                            {
                                if(!session.AuthorizeVoice(id,sequence,epoch,voice))
                                    throw new InvalidDataException("Voice input not approved.");
                                try{voice.Apply(desktop);}
                                catch(DesktopFailureException error)
                                {
                                    if(!PauseDesktop(error))throw;
                                }
                            }
                        }
                        Wire.Send(tls,MessageType.Status,Status());
                    }
                    else if(request.Type==MessageType.Audio)
                    {
                        // Layout is a 32-byte header (16-byte id, 8-byte sequence, 8-byte epoch)
                        // followed by PCM. The PCM must be between 2 and 3200 bytes, so a
                        // 3232-byte packet carries 3200 bytes of audio.
                        if(request.Data.Length<34 || request.Data.Length>32+3200)
                            throw new InvalidDataException("Audio packet outside bounds.");
                        byte[] raw=new byte[16];
                        Buffer.BlockCopy(request.Data,0,raw,0,16);
                        Guid id=new Guid(raw);
                        long sequence=BitConverter.ToInt64(request.Data,16);
                        long epoch=BitConverter.ToInt64(request.Data,24);
                        int length=request.Data.Length-32;
                        lock(gate)
                        {
                            if(stopped || id!=session.Id) throw new InvalidDataException("Audio session invalid.");
                            // Audio follows the same epoch rule as input. Unlike other requests,
                            // no status reply is sent.
                            if(session.MicrophoneEpoch==0 || (session.MicrophoneForwardingAllowed &&
                                epoch==session.MicrophoneEpoch))
                            {
                                // A missing speaker is fatal here because forwarding should never
                                // have been granted without one.
                                if(speaker==null || !session.AuthorizeAudio(id,sequence,epoch,length))
                                    throw new InvalidDataException("Microphone forwarding not approved.");
                                byte[] pcm=new byte[length];
                                Buffer.BlockCopy(request.Data,32,pcm,0,length);
                                speaker.Write(pcm);
                            }
                        }
                    }
                    else if(request.Type==MessageType.Release)
                    {
                        Wire.RequireEmpty(request);
                        lock(gate)desktop.ReleaseAll();
                        Wire.Send(tls,MessageType.Status,Status());
                    }
                    else if(request.Type==MessageType.Input)
                    {
                        Guid id=Guid.Empty;long sequence=0,epoch=0,displayEpoch=0;InputAction action=default(InputAction);int a=0,b=0;
                        Wire.Decode(request.Data,r=>{byte[] raw=r.ReadBytes(16);
                            if(raw.Length!=16)throw new InvalidDataException();
                            id=new Guid(raw);sequence=r.ReadInt64();epoch=r.ReadInt64();displayEpoch=r.ReadInt64();action=(InputAction)r.ReadByte();a=r.ReadInt32();b=r.ReadInt32();});
                        lock(gate)
                        {
                            if(stopped || id!=session.Id) throw new InvalidDataException("Input session invalid.");
                            if(displayEpoch!=DisplayEpoch) desktop.ReleaseAll();
                            else if(session.ControlEpoch==0 || (session.HasControl && epoch==session.ControlEpoch))
                            {
                                if(epoch!=session.ControlEpoch ||
                                    !session.Authorize(id,sequence,action,a,b))
                                    throw new InvalidDataException("Input denied by host policy.");
                                try
                                {
                                    if(!VerifiedInput.Apply(session,desktop,action,a,b))
                                    {
                                        // A pointer mismatch revokes control the same way a local
                                        // revoke does. The revision bump also voids any control
                                        // prompt still open. The flag lets a later request
                                        // re-approve through the checklist.
                                        controlRevision++;pointerConflict=true;
                                        notify(VerifiedInput.PointerConflictMessage);
                                    }
                                }
                                catch(DesktopFailureException error)
                                {
                                    if(!PauseDesktop(error))throw;
                                }
                            }
                        }
                        Wire.Send(tls,MessageType.Status,Status());
                    }
                    else if(request.Type==MessageType.SelectDisplay)
                    {
                        if(request.Data.Length!=1 || request.Data[0]>SharedDisplays.Length)
                            throw new InvalidDataException("The host did not share this display.");
                        lock(gate)
                        {
                            if(stopped || !session.IsActive) throw new IOException("Session ended.");
                            // Held input is released before switching, so nothing stays pressed on
                            // the new display. The epoch bump below voids input aimed at the old
                            // one.
                            desktop.ReleaseAll();
                            var displayProvider = desktop as IDisplayDesktopAdapter;
                            if (displayProvider != null)
                                displayProvider.SelectDisplay(request.Data[0]);
                            DisplaySelection=request.Data[0];DisplayEpoch++;
                        }
                        // Forces the next capture to log its timing for the new selection.
                        first=true;
                        notify("Shared-display selection changed. Only host-approved screens are available.");
                        Wire.Send(tls,MessageType.Status,Status());
                    }
                    else if(request.Type>=MessageType.FileOffer &&
                        request.Type<=MessageType.FileCancel)
                    {
                        if(!fileTransfersAllowed)
                            throw new InvalidDataException(
                                "File transfers are unavailable for this session.");
                        Files.Receive(request);
                        Wire.Send(tls,MessageType.Status,Status());
                    }
                    else if(request.Type==MessageType.DisplayQuality)
                    {
                        if(request.Data.Length!=1)throw new InvalidDataException("Invalid display quality payload.");
                        var requested=(DisplayQuality)request.Data[0];
                        DisplayProfile.For(requested);
                        var quality=desktop as IQualityDesktopAdapter;
                        if(quality==null)throw new InvalidDataException("Host does not support display profiles.");
                        lock(gate)
                        {
                            if(stopped || !session.IsActive) throw new IOException("Session ended.");
                            quality.SetDisplayQuality(requested);
                            Quality=requested;
                        }
                        first=true;notify("Display quality changed to "+requested+".");
                        Wire.Send(tls,MessageType.Status,Status());
                    }
                    else
                    {
                        if(request.Type!=MessageType.Poll)throw new InvalidDataException("Unexpected message type.");
                        Wire.RequireEmpty(request);
                        // Polls alternate between file transfer and capture. Odd polls offer a
                        // pending file message first, so transfers cannot starve screen updates.
                        fileTurn=!fileTurn;
                        if(fileTurn && fileTransfersAllowed)
                        {
                            var file=Files.Next();
                            if(file!=null)
                            {
                                Wire.Send(tls,file.Type,file.Data);
                                // A file message answers this poll in place of a frame.
                                continue;
                            }
                        }
                        lock(gate)
                        {
                            if(stopped||!session.IsActive||(authorityCurrent!=null&&!authorityCurrent()))throw new IOException("Session ended.");
                        }
                        var timer=Stopwatch.StartNew();
                        bool report=first;first=false;
                        // Only the first capture after start, or after a display or quality
                        // change, is logged.
                        if(report)notify("Capture started: "+(Quality==default(DisplayQuality)?"Default":Quality.ToString())+".");
                        try
                        {
                            latestFrame=desktop.Capture();
                        }
                        catch(DesktopFailureException error)
                        {
                            if(!PauseDesktop(error))throw;
                            Wire.Send(tls,MessageType.Status,Status());
                            continue;
                        }
                        lock(gate)
                        {
                            if(stopped||!session.IsActive||(authorityCurrent!=null&&!authorityCurrent()))
                                throw new IOException("Session ended during capture.");
                            // The first successful capture after a pause resumes the session. The
                            // epoch bump discards input aimed at the paused display. The speaker
                            // was stopped on pause and is not restarted.
                            if(session.SetDesktopPaused(false))
                            {
                                DisplayEpoch++;
                                desktop.ReleaseAll();
                                NotifyChatAvailability();
                                notify("Windows verification finished. Fresh display restored; audio remains off.");
                            }
                        }
                        if(report)notify("Capture completed: "+timer.ElapsedMilliseconds+" ms; "+latestFrame.Length+" bytes.");
                        Wire.Send(tls,MessageType.Frame,Wire.Encode(w=>
                        {
                            w.Write(Status());
                            w.Write(latestFrame);
                        }));
                        // The idle clock is refreshed again after the frame is sent, so slow
                        // capture or sending does not count as inactivity.
                        lock(gate){if(!stopped&&session!=null)session.Touch();}
                    }
                }
            }
            catch(Exception error)
            {
                var failure=error as DesktopFailureException;
                if (failure!=null)
                {
                    // The session is ended and input released first. Then a best-effort report is
                    // sent to the peer, and send errors are ignored because the connection may
                    // already be gone.
                    lock(gate){if(session!=null)session.End();desktop.ReleaseAll();}
                    notify("Native desktop failure: "+failure.Code+" (Windows error "+
                        failure.NativeError+"). Input released; session ending.");
                    if(tls!=null)
                    {
                        try{Wire.Send(tls,MessageType.DesktopFailure,failure.Encode());}
                        catch { }
                    }
                }
                else if (!(error is IOException || error is AuthenticationException ||
                    error is SocketException || error is ObjectDisposedException ||
                    error is CryptographicException))
                    notify("Session ended after a native/protocol failure: "+error.GetType().Name);
                else notify("Session closed: "+error.GetType().Name+
                    (error.InnerException==null?"":" / "+error.InnerException.GetType().Name)+
                    ". Consent, authentication, network or expiry prevented continuation.");
            }
            finally{Stop();if(tls!=null)tls.Dispose();}
        }

        public void Stop()
        {
            lock(gate)
            {
                // Stop is idempotent, so the watchdog, RunConnection and Dispose may all call it.
                if(stopped)return;
                stopped=true;
                cancellation.Cancel();
                Files.Dispose();
                chatOutbox.Clear();
                if(session!=null)session.End();
                if(listener!=null)listener.Stop();
                if(client!=null)client.Close();
                if(relay!=null)relay.Dispose();
                if(speaker!=null)speaker.Stop();
                desktop.ReleaseAll();
            }
            // Callbacks run after the gate is released.
            NotifyChatAvailability();
            var timing=desktop as IDesktopTimingAdapter;
            if(timing!=null)notify(timing.TimingSummary);
            notify("STOPPED — capture/input ended and held input released. All live permissions off.");
        }

        /// <summary>
        /// Stop runs before the timer is disposed. A late watchdog tick then finds the host already
        /// stopped.
        /// </summary>
        public void Dispose(){Stop();watchdog.Dispose();if(speaker!=null)speaker.Dispose();}
    }
}
