/*
 * Tracks one remote-control session and decides, call by call, whether a peer's input, clipboard,
 * voice or microphone traffic is admitted. Admission needs the session to be active, the matching
 * permission flag, a matching permission epoch, a strictly increasing sequence number and room in
 * a per-second budget. All these checks read one shared sequence counter and event window. The
 * rest of the file turns account-service error codes and transport failures into user-facing
 * exceptions, and holds the data shapes for links, devices, session requests and host transport.
 */
using System;
using System.Net;
using System.IO;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Ralbenex.Oracle.Transport {
public sealed class LiveSession {
    /// <summary>
    /// 180000 ms is three minutes.
    /// </summary>
    public const int ConsentDecisionMilliseconds=180000;
    readonly Stopwatch lifetime=Stopwatch.StartNew();
    readonly Stopwatch inactivity=Stopwatch.StartNew();
    readonly TimeSpan duration,idleLimit; bool ended,control,voice,microphone,clipboard; double audioWindow; int audioBytes;
    /// <summary>
    /// sequence is shared by every authorize path, so a number used for input cannot be replayed as
    /// clipboard, voice or audio.
    /// </summary>
    bool awaitingConsent; long sequence; double windowStart; int events;
    public bool DesktopPaused{get;private set;}
    /// <summary>
    /// Returns false when the session is inactive or the state is unchanged. Bumping the control
    /// and clipboard epochs invalidates callers holding the old epoch. Control and clipboard flags
    /// survive the pause and are only masked by HasControl and ClipboardAllowed, so they come back
    /// on resume. Voice and microphone are revoked outright and must be approved again.
    /// </summary>
    public bool SetDesktopPaused(bool paused){
        if(!IsActive||DesktopPaused==paused)return false; DesktopPaused=paused;
        ControlEpoch++;ClipboardEpoch++;
        if(paused){SetPermission(PermissionScope.Voice,false);SetPermission(PermissionScope.Microphone,false);}
        return true;
    }
    public Guid Id{get;private set;} public string PeerPin{get;private set;}
    /// <summary>
    /// While consent is awaited the idle clock is ignored, but the lifetime limit still applies.
    /// With a 15-minute duration and a 2-minute idle limit, a pending request still ends at 15
    /// minutes.
    /// </summary>
    public bool IsActive{get{return !ended && lifetime.Elapsed<duration && (awaitingConsent || inactivity.Elapsed<idleLimit);}}
    public bool HasControl{get{return IsActive && !DesktopPaused && control;}}
    public LiveSession(string peerPin,TimeSpan duration,TimeSpan idleLimit):this(peerPin,duration,idleLimit,false){}
    public LiveSession(string peerPin,TimeSpan duration,TimeSpan idleLimit,bool advertiseChat){
        // Duration must be above zero and at most 15 minutes, and the idle limit must be positive.
        // Both failures report "duration".
        if(duration<=TimeSpan.Zero || duration>TimeSpan.FromMinutes(15)||idleLimit<=TimeSpan.Zero)throw new ArgumentOutOfRangeException("duration");
        PeerPin=Identity.NormalizePin(peerPin);Id=advertiseChat?SessionChat.NewAdvertisedId():Guid.NewGuid();this.duration=duration;this.idleLimit=idleLimit;
    }
    public void Touch(){if(IsActive)inactivity.Restart();}
    // Consent, not input, owns a pre-approval timeout. Approval restarts the
    // later control/viewing inactivity clock exactly once. Like Touch, it does nothing once inactive.
    public void AwaitConsent(bool awaiting){if(!IsActive)return;awaitingConsent=awaiting;if(!awaiting)inactivity.Restart();}
    public long ControlEpoch{get;private set;}
    public long VoiceEpoch{get;private set;}
    public bool ClipboardAllowed{get{return IsActive && !DesktopPaused && clipboard;}}
    public long ClipboardEpoch{get;private set;}
    /// <summary>
    /// A clipboard operation costs 16 events, so clipboard alone fits 15 times in the 240-event
    /// window.
    /// </summary>
    public bool AuthorizeClipboard(Guid id,long next,long epoch){return ClipboardAllowed&&id==Id&&next>sequence&&epoch==ClipboardEpoch&&Reserve(next,16);}
    public long MicrophoneEpoch{get;private set;}
    public void SetControl(bool approved){SetPermission(PermissionScope.Control,approved);}
    public void SetPermission(PermissionScope scope,bool approved){
        if(!IsActive||(DesktopPaused&&approved))return;
        // The epoch moves only on a real change, so repeating the same approval keeps existing
        // epochs valid.
        if(scope==PermissionScope.Control){if(control!=approved)ControlEpoch++;control=approved;}
        else if(scope==PermissionScope.Voice){if(voice!=approved)VoiceEpoch++;voice=approved;}
        else if(scope==PermissionScope.Microphone){if(microphone!=approved)MicrophoneEpoch++;microphone=approved;}
        else if(scope==PermissionScope.Clipboard){if(clipboard!=approved)ClipboardEpoch++;clipboard=approved;}
        else throw new ArgumentOutOfRangeException("scope");
    }
    /// <summary>
    /// Ending is permanent. IsActive stays false, so later SetPermission, Touch and AwaitConsent
    /// calls do nothing.
    /// </summary>
    public void End(){ended=true;control=voice=microphone=clipboard=false; }
    public bool Authorize(Guid id,long next,InputAction action,int a,int b){
        // Any failed check returns before Reserve, so a rejected call never advances the sequence.
        if(!HasControl||id!=Id||next<=sequence||!ValidateInput(action,a,b))return false;
        return Reserve(next,1);
    }
    bool Reserve(long next,int cost){
        // Bound both client-controlled resource usage and replay rejection.
        double now=lifetime.Elapsed.TotalSeconds; if(now-windowStart>=1){windowStart=now;events=0;}
        // The cost is added before the comparison, so a rejected reservation still counts toward
        // the current window. The sequence is stored only on success.
        if((events+=cost)>240)return false; sequence=next;return true;
    }
    public static bool ValidateInput(InputAction action,int a,int b){
        // Actions whose enum values lie between Move and RightUp carry two coordinates, each in
        // 0..65535.
        if(action>=InputAction.Move&&action<=InputAction.RightUp)return a>=0&&a<=65535&&b>=0&&b<=65535;
        if(action==InputAction.TextCharacter)return b==0&&ValidTextCharacter(a);
        // These are Windows virtual-key codes. The accepted set is digits and letters with the
        // codes between them, space, backspace, enter, tab, shift, ctrl, alt, page up/down, end,
        // home, the four arrows, delete, and the punctuation ranges 186-192 and 219-222.
        if(action==InputAction.KeyDown||action==InputAction.KeyUp)return b==0&&((a>=48&&a<=90)||a==32||a==8||a==13||a==9||a==16||a==17||a==18||(a>=33&&a<=36)||(a>=37&&a<=40)||a==46||(a>=186&&a<=192)||(a>=219&&a<=222));
        // The wheel delta must be a multiple of 120 within ±1200, which is at most ten notches.
        // For example, 240 passes and 100 fails. Any other action is rejected here.
        return action==InputAction.Wheel&&b==0&&a>=-1200&&a<=1200&&a%120==0;
    }
    // Remote text is data, never a hotkey or JavaScript. Keep ordinary
    // visible/international characters while rejecting controls, DEL,
    // surrogates, and Unicode marks that can hide display direction/format.
    public static bool ValidTextCharacter(int value){
        // Only single UTF-16 units are accepted. Surrogate halves and 0xFFFE/0xFFFF are excluded.
        if(value<0x20||value>0xFFFD||(value>=0xD800&&value<=0xDFFF))return false;
        char c=(char)value;
        UnicodeCategory category=char.GetUnicodeCategory(c);
        return !char.IsControl(c)&&category!=UnicodeCategory.Format&&category!=UnicodeCategory.LineSeparator&&category!=UnicodeCategory.ParagraphSeparator;
    }
    public bool AuthorizeVoice(Guid id,long next,long epoch,VoiceInput value){
        // The command's own Cost is charged against the shared 240-event budget. Pausing revokes
        // voice, so this path is also closed while paused.
        return epoch==VoiceEpoch&&VoiceCommandsAllowed&&id==Id&&next>sequence&&value!=null&&value.Valid()&&Reserve(next,value.Cost);
    }
    // Decoded PCM is 64 kB/s, so its quota is independent of the control-input
    // budget and still rate-limited before bytes are admitted to the audio port.
    public bool AuthorizeAudio(Guid id,long next,long epoch,int bytes){
        // Chunks must hold whole 16-bit samples and be 2 to 3200 bytes long.
        if(epoch!=MicrophoneEpoch||!MicrophoneForwardingAllowed||id!=Id||next<=sequence||bytes<2||bytes>3200||(bytes&1)!=0)return false;
        double now=lifetime.Elapsed.TotalSeconds;
        if(now-audioWindow>=1){audioWindow=now;audioBytes=0;}
        // Twenty 3200-byte chunks reach exactly 64000, so a 21st chunk within the second is
        // rejected. The bytes are added before the test, as in Reserve.
        if((audioBytes+=bytes)>64000)return false;
        // Each admitted chunk also costs one event in the shared budget.
        return Reserve(next,1);
    }
    public bool VoiceCommandsAllowed{get{return IsActive&&voice;}}
    public bool MicrophoneForwardingAllowed{get{return IsActive&&microphone;}}
}
public sealed class NativeAccountException:IOException{
    public readonly int Status; public readonly string Code;
    public readonly NativeAccountTransportFailure TransportFailure;
    /// <summary>
    /// Statuses not listed stay Other.
    /// </summary>
    public static NativeAccountException FromTransportFailure(WebExceptionStatus status){
        NativeAccountTransportFailure failure=NativeAccountTransportFailure.Other;
        switch(status){
            case WebExceptionStatus.Timeout:failure=NativeAccountTransportFailure.Timeout;break;
            case WebExceptionStatus.NameResolutionFailure:case WebExceptionStatus.ProxyNameResolutionFailure:failure=NativeAccountTransportFailure.NameResolution;break;
            case WebExceptionStatus.ConnectFailure:failure=NativeAccountTransportFailure.Connect;break;
            case WebExceptionStatus.ConnectionClosed:case WebExceptionStatus.KeepAliveFailure:failure=NativeAccountTransportFailure.ConnectionClosed;break;
            case WebExceptionStatus.SendFailure:failure=NativeAccountTransportFailure.Send;break;
            case WebExceptionStatus.ReceiveFailure:failure=NativeAccountTransportFailure.Receive;break;
            case WebExceptionStatus.TrustFailure:case WebExceptionStatus.SecureChannelFailure:failure=NativeAccountTransportFailure.Tls;break;
            case WebExceptionStatus.RequestCanceled:failure=NativeAccountTransportFailure.Cancelled;break;
        }
        return new NativeAccountException(failure);
    }
    /// <summary>
    /// Transport failures carry status 0 and the "account_unavailable" code, which selects the
    /// generic message.
    /// </summary>
    private NativeAccountException(NativeAccountTransportFailure failure):this(0,"account_unavailable"){TransportFailure=failure;}
    /// <summary>
    /// The code selects the message, and unknown codes fall through to the generic retry text.
    /// Status and Code stay available so callers can branch without parsing the text.
    /// </summary>
    public NativeAccountException(int status,string code):base(
        code=="native_link_declined" ? "This device request was declined. No account link or access was granted." :
        code=="native_link_expired" ? "This device request expired. Select Link Oracle account to try again." :
        code=="native_link_required" ? "Account link expired or revoked. Link this device again." :
        code=="authenticator_required" ? "Authenticator verification is required. Verify the account in the portal and link this device again." :
        code=="native_account_restricted" ? "Account access is unavailable. Review account settings in the portal." :
        code=="host_offline" ? "The host is unavailable. Open Oracle on that device." :
        code=="host_not_receiving" ? "Open Oracle on the receiving PC. For attended connections, allow incoming requests. For unattended connections, review saved trusted access." :
        code=="device_busy" ? "One of these devices already has a session request." : "The account request could not be completed. Try again."){Status=status;Code=code;}}
public sealed class NativeAccountGrant{
    public int Version{get;set;} public string Fingerprint{get;set;} public string Grant{get;set;} public string Email{get;set;} public long ExpiresAt{get;set;}
    /// <summary>
    /// Every failure raises the same message. The fingerprint must match the caller's pin exactly,
    /// and the grant must pass IsHex with length 64.
    /// </summary>
    public void Validate(string ownPin){if(Version!=1||Fingerprint!=ownPin||!NativeAccountClient.IsHex(Grant,64)||string.IsNullOrEmpty(Email)||Email.Length>254||Email.IndexOfAny(new char[]{'\r','\n','\0'})>=0||ExpiresAt<=0)throw new InvalidDataException("Invalid account link.");}
    /// <summary>
    /// Compares against NativeAccountClient.Now, so ExpiresAt must use the same units as that
    /// clock.
    /// </summary>
    public bool Current{get{return ExpiresAt>NativeAccountClient.Now;}}
}
public sealed class NativeLinkRequest{public string Id; public string Code; public string Transcript; public string VerificationUrl; public long ExpiresAt;}
public sealed class NativeAccountDevice{
    public string Fingerprint,Name,Nickname,AccessProfile,Platform;
    /// <summary>
    /// AccessProfileSaved starts true, while the other flags start false until set.
    /// </summary>
    public long LastSeen,BusyUntil,LinkExpiresAt; public bool Available,Shared,CanEditNickname,BrowserHosting,AccessProfileSaved=true;
    public bool? UnattendedAccepting;
}
public sealed class NativeSessionRequest{
    public string Id,Host,Controller,State,Mode,PolicyId,Profile;public int PolicyRevision;public bool WantControl,WantClipboard,WantFiles;
    public NativeUnattendedAuthorization Authorization;
    public long ExpiresAt;
}
public sealed class NativeAccountSnapshot{
    public string Email,OwnNickname;public bool CanEditOwnNickname;
    public NativeAccountDevice[] Devices;public NativeSessionRequest[] Requests;public NativeUnattendedSnapshot Unattended;
}
public sealed class NativeHostTransport{
    public long SessionExpiresAt;
    public string Endpoint,Key,Peer,PeerName;public NativeUnattendedAuthorization Authorization;
}
}
