/*
 * Guards and validators for a desktop-sharing transport. AccountConnectionGuard and
 * BrowserFrameLease each hold mutable state whose counters (Epoch, display epoch and last frame
 * id) make stale replies and old frames fail their checks. The static helpers bound the data that
 * crosses process or wire boundaries. DesktopBridgePolicy.Validate looks up each bridge command's
 * field set, then calls DisplayIds, DeviceAccessProfile, DeviceNickname, DisplayProfile and others
 * to check command-specific values. DeviceProfileConsent builds on DeviceAccessProfile to turn a
 * saved profile into per-scope decisions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
namespace Ralbenex.Oracle.Transport {public sealed class AccountConnectionGuard{private readonly HashSet<string>stopped=new HashSet<string>(StringComparer.Ordinal);public string DeferredPeer{get;private set;}public long Epoch{get;private set;}
public string RequestId{get;private set;}public bool Requesting{get;private set;}public bool Started{get;private set;}public bool Receiving{get;private set;}
/// <summary>
/// Incoming ids are accepted from construction until Stop clears Receiving.
/// </summary>
public AccountConnectionGuard(){Receiving=true;}
/// <summary>
/// Ids must pass NativeAccountClient.IsHex with 64; anything else throws rather than returning
/// false.
/// </summary>
static void Validate(string id){if(!NativeAccountClient.IsHex(id,64))throw new ArgumentException("Invalid account session identifier.");}
/// <summary>
/// The peer is normalized before the busy check, so a bad pin throws even when a connection is
/// pending. The Epoch bump makes any reply to an earlier request stale.
/// </summary>
public void DeferRequest(string peer){peer=Identity.NormalizePin(peer);if(DeferredPeer!=null||RequestId!=null||Requesting||Started)throw new InvalidOperationException("A connection is already pending.");DeferredPeer=peer;Epoch++;}
/// <summary>
/// Clears the peer without touching Epoch and returns null when nothing was deferred; BeginRequest
/// refuses until this has been called.
/// </summary>
public string TakeDeferredRequest(){string peer=DeferredPeer;DeferredPeer=null;return peer;}
/// <summary>
/// Example: with Epoch 3, BeginRequest returns 4; AcceptReply(4, id) then succeeds, while a late
/// reply carrying 3 gets false.
/// </summary>
public long BeginRequest(){if(DeferredPeer!=null||RequestId!=null||Requesting||Started)throw new InvalidOperationException("A request is already active.");Requesting=true;return ++Epoch;}
/// <summary>
/// Validate runs before the epoch check, so a malformed id throws even when the reply is stale.
/// </summary>
public bool AcceptReply(long epoch,string id){Validate(id);if(epoch!=Epoch||!Requesting)return false;Requesting=false;RequestId=id;return true;}
public bool AcceptIncoming(string id){return AcceptIncoming(id,false);}
/// <summary>
/// With &amp;&amp; binding tighter than ||, a stopped Receiving flag only blocks when
/// verifiedUnattended is false. The Epoch increment means callers must read Epoch after this
/// succeeds to pass it to Start.
/// </summary>
public bool AcceptIncoming(string id,bool verifiedUnattended){Validate(id);if(DeferredPeer!=null||!Receiving&&!verifiedUnattended||RequestId!=null||Requesting||Started||stopped.Contains(id))return false;RequestId=id;Epoch++;return true;}
/// <summary>
/// Succeeds only for the id and epoch that were accepted; a second Start returns false.
/// </summary>
public bool Start(long epoch,string id){Validate(id);if(epoch!=Epoch||RequestId!=id||Started)return false;Started=true;return true;}
public string Stop(){return Finish(true);}
public string Disconnect(){return Finish(false);}
/// <summary>
/// Returns the active id or null. It marks that id as stopped and bumps Epoch so in-flight replies
/// and Start calls fail. Only Stop also clears Receiving, which lasts until Resume.
/// </summary>
string Finish(bool blockRequests){string id=RequestId;if(id!=null)stopped.Add(id);Epoch++;DeferredPeer=null;RequestId=null;Requesting=false;Started=false;if(blockRequests)Receiving=false;return id;}
public void Resume(){Receiving=true;}}
/// <summary>
/// Remembers the time each frame id was recorded under the current display epoch; Allows succeeds
/// for about 3 seconds afterwards.
/// </summary>
public sealed class BrowserFrameLease{private readonly Func<double>seconds;private readonly Dictionary<long,double>frames=new Dictionary<long,double>();
private long epoch,lastId;
/// <summary>
/// The default clock is a monotonic Stopwatch reading in seconds.
/// </summary>
public BrowserFrameLease():this(()=>{return (double)Stopwatch.GetTimestamp()/Stopwatch.Frequency;}){}
public BrowserFrameLease(Func<double>seconds){if(seconds==null)throw new ArgumentNullException("seconds");this.seconds=seconds;}
/// <summary>
/// Resetting epoch and lastId to 0 lets the next Record start again from any id and epoch of 1 or
/// more.
/// </summary>
public void Clear(){frames.Clear();epoch=lastId=0;}
/// <summary>
/// lastId is kept across epoch changes, so ids must keep rising even when the display epoch
/// advances.
/// </summary>
public void Record(long id,long displayEpoch){if(id<1||displayEpoch<1||displayEpoch<epoch||id<=lastId)throw new ArgumentException("Invalid frame revision.");
// A newer display epoch discards every frame of the previous one before the new frame is stored.
if(displayEpoch!=epoch){frames.Clear();epoch=displayEpoch;}lastId=id;double now=seconds();var expired=new List<long>();
// Frames aged 3 seconds or more go, and once 16 are held so do ids below id-15. Example: recording
// 40 with 16 entries drops keys under 25, leaving 25–39 plus 40.
foreach(var pair in frames)if(now-pair.Value>=3||frames.Count>=16&&pair.Key<id-15)expired.Add(pair.Key);
foreach(long old in expired)frames.Remove(old);frames[id]=now;}
/// <summary>
/// A negative age, from a clock that moved backwards, is refused like an expired frame.
/// </summary>
public bool Allows(long id,long displayEpoch){double time;if(displayEpoch!=epoch||!frames.TryGetValue(id,out time))return false;double age=seconds()-time;return age>=0&&age<3;}}
public static class ClipboardText{public const int MaxCharacters=1024;public const int MaxBytes=4096;
/// <summary>
/// No byte-order mark, and throwing on invalid data: lone surrogates raise
/// EncoderFallbackException, bad bytes raise DecoderFallbackException.
/// </summary>
static readonly System.Text.UTF8Encoding Utf8=new System.Text.UTF8Encoding(false,true);
/// <summary>
/// Length is counted in UTF-16 code units, so a surrogate pair uses two of the 1,024.
/// </summary>
public static string Validate(string text){if(text==null||text.Length<1||text.Length>MaxCharacters)throw new InvalidDataException("Clipboard requires 1–1,024 plain-text characters.");
// Carriage return, line feed and tab are the only control characters allowed through.
foreach(char character in text)if(character==0||char.IsControl(character)&&character!='\r'&&character!='\n'&&character!='\t')
throw new InvalidDataException("Clipboard contains unsupported control characters.");
// GetByteCount is also where a lone surrogate surfaces, reported as invalid Unicode.
try{if(Utf8.GetByteCount(text)>MaxBytes)throw new InvalidDataException("Clipboard text exceeds its byte limit.");}catch(System.Text.EncoderFallbackException){throw new InvalidDataException("Clipboard text must be valid Unicode.");}
return text;}
/// <summary>
/// Frame layout is an Int32 byte count followed by the UTF-8 bytes; the buffer is zeroed even if
/// writing fails.
/// </summary>
public static void Write(BinaryWriter writer,string text){byte[] bytes=Utf8.GetBytes(Validate(text));try{writer.Write(bytes.Length);writer.Write(bytes);}
finally{Array.Clear(bytes,0,bytes.Length);}}
/// <summary>
/// The length is bounded before any bytes are read, so a hostile prefix cannot force a large
/// allocation.
/// </summary>
public static string Read(BinaryReader reader){int length=reader.ReadInt32();if(length<0||length>MaxBytes)throw new InvalidDataException("Clipboard packet outside bounds.");
// A short read throws EndOfStreamException; decoded text is run through Validate again, matching
// what Write accepts.
byte[] bytes=reader.ReadBytes(length);try{if(bytes.Length!=length)throw new EndOfStreamException();try{return Validate(Utf8.GetString(bytes));}catch(System.Text.DecoderFallbackException){throw new InvalidDataException("Invalid clipboard encoding.");}}
finally{Array.Clear(bytes,0,bytes.Length);}}}
/// <summary>
/// Maps each bridge command to its exact field names; Validate requires "command" plus exactly
/// these keys.
/// </summary>
public static class DesktopBridgePolicy{private static readonly Dictionary<string,string[]>Commands=new Dictionary<string,string[]>(StringComparer.Ordinal){
{"browserEvent",new[]{"id","kind","value"}},{"enrollUnattended",new[]{"pin"}},{"reviewUnattended",new string[0]},{"resumeUnattended",new string[0]},{"revokeUnattended",new string[0]},{"connectUnattended",new[]{"pin","control"}},{"linkAccount",new string[0]},{"refreshAccount",new string[0]},{"saveDeviceAccessProfile",new[]{"pin","profile"}},{"connectAccountDevice",new[]{"pin"}},{"resumeAccountRequests",new string[0]},{"unlinkAccount",new string[0]},{"setViewerZoom",new[]{"percent"}},{"setViewerAppearance",new[]{"appearance","palette"}},{"checkIntegrations",new string[0]},{"openPortal",new string[0]},{"openSharePortal",new string[0]},{"openJoinPortal",new string[0]},{"openFeedback",new string[0]},{"openAdministration",new string[0]},{"refreshDisplays",new string[0]},{"setSharedDisplays",new[]{"ids"}},{"selectDisplay",new[]{"id"}},{"sendFile",new string[0]},{"sendPreparedFile",new string[0]},{"clearPreparedFile",new string[0]},{"cancelFile",new string[0]},{"receiveFile",new[]{"id","accept"}},{"setDisplayQuality",new[]{"quality"}},{"clipboardSend",new string[0]},{"clipboardReceive",new string[0]},{"ready",new string[0]},{"stop",new string[0]},{"disconnect",new string[0]},{"release",new string[0]},{"focus",new[]{"focused"}},{"input",new[]{"action","a","b"}},{"setViewerFullscreen",new[]{"enabled"}},{"setDeviceNickname",new[]{"pin","nickname"}},{"sendSessionChat",new[]{"epoch","text"}},{"browserViewerRequest",new[]{"token","id","action","payload"}},{"closeBrowserViewer",new[]{"token"}},
{"checkUpdates",new string[0]},{"downloadUpdate",new string[0]},{"installUpdate",new string[0]},{"saveUpdatePreferences",new[]{"checks","mode"}},
{"setCloseToTray",new[]{"enabled"}},{"exitApplication",new string[0]},
{"requestControl",new string[0]},{"revoke",new string[0]},{"decide",new[]{"id","allow"}},{"addDevice",new[]{"name","pin","verified"}},{"forgetDevice",new[]{"pin"}},{"saveGateway",new[]{"endpoint","credential","remember","keepExisting"}},{"checkGateway",new[]{"endpoint"}},{"createInvitation",new[]{"pin"}},{"requestPermissions",new[]{"mask"}},{"decideChecklist",new[]{"id","mask"}},{"requestPermission",new[]{"scope"}},{"revokePermission",new[]{"scope"}},{"voicePointer",new[]{"a","b"}},{"voiceStart",new[]{"target","mode","language","consent"}},{"voiceStop",new string[0]},{"microphoneStart",new[]{"consent"}},{"microphoneStop",new string[0]},{"reviewInvitation",new[]{"invitation"}},{"join",new[]{"verified","hostPin"}}};
/// <summary>
/// A null saved list restores every available screen. Otherwise the saved ids that still exist are
/// kept in saved order, which can leave an empty result. Example: saved [B, X], available [A, B]
/// gives [B].
/// </summary>
public static string[] RestoreDisplaySelection(string[] saved,string[] available){string[] ids=DisplayIds(available);if(saved==null)return (string[])ids.Clone();
var inventory=new HashSet<string>(ids,StringComparer.Ordinal);string[] wanted=DisplayIds(saved);var selected=new List<string>();
foreach(string id in wanted)if(inventory.Contains(id))selected.Add(id);return selected.ToArray();}
/// <summary>
/// The result follows the order of available, and falls back to just the primary when nothing
/// previously chosen remains. A null or empty previous list skips validation and yields the
/// primary.
/// </summary>
public static string[] RefreshDisplaySelection(string[] previous,string[] available,string primary){string[] ids=DisplayIds(available);
var inventory=new HashSet<string>(ids,StringComparer.Ordinal);if(!inventory.Contains(primary))throw new InvalidDataException("Primary screen is not in the display inventory.");
var saved=new HashSet<string>(StringComparer.Ordinal);if(previous!=null&&previous.Length>0)
foreach(string id in DisplayIds(previous))saved.Add(id);
var selected=new List<string>();foreach(string id in ids)if(saved.Contains(id))selected.Add(id);
return selected.Count>0?selected.ToArray():new[]{primary};}
/// <summary>
/// Accepts any IList, such as an array or a deserialized list. It needs 1–16 entries, each a
/// non-empty string of at most 256 characters, with no ordinal duplicates.
/// </summary>
public static string[] DisplayIds(object value){System.Collections.IList values=value as System.Collections.IList;
if(values==null||values.Count<1||values.Count>16)throw new InvalidDataException("Choose at least one local screen.");
var items=new string[values.Count];var seen=new HashSet<string>(StringComparer.Ordinal);
for(int i=0;i<values.Count;i++){string id=values[i] as string;if(string.IsNullOrEmpty(id)||id.Length>256||!seen.Add(id))throw new InvalidDataException("Invalid or duplicate local screen.");
items[i]=id;}
return items;}
/// <summary>
/// Once every listed field is present, the Count equality rules out any extra key.
/// </summary>
public static void Validate(Dictionary<string,object> data){object commandObject;string[] fields;if(data==null||!data.TryGetValue("command",out commandObject)||!(commandObject is string)||!Commands.TryGetValue((string)commandObject,out fields)||data.Count!=fields.Length+1)throw new InvalidDataException("Unknown app command or fields.");
foreach(string field in fields)if(!data.ContainsKey(field))throw new InvalidDataException("Missing app command field.");
string command=(string)commandObject;
// The event id uses the same hex rule as the account guard, and the value is capped at 16,384
// characters.
if(command=="browserEvent"){string id=data["id"] as string,kind=data["kind"] as string,value=data["value"] as string;
string[] kinds={"answer","packet","closed","chat-send"};if(id==null||!NativeAccountClient.IsHex(id,64)||kind==null||Array.IndexOf(kinds,kind)<0||value==null||
value.Length>16384)throw new InvalidDataException("Invalid browser event.");}
if(command=="saveDeviceAccessProfile"){Identity.NormalizePin(data["pin"] as string);DeviceAccessProfile.Validate(data["profile"] as string);}
if(command=="setDeviceNickname"){Identity.NormalizePin(data["pin"] as string);string nickname=data["nickname"] as string;if(nickname==null||nickname.Length>DeviceNickname.MaxLength)throw new InvalidDataException("Invalid device nickname.");}
// The epoch may arrive boxed as int or long, and must be at least 1.
if(command=="sendSessionChat"){object epoch=data["epoch"];string text=data["text"] as string;if((!(epoch is int)&&!(epoch is long))||Convert.ToInt64(epoch)<1||text==null||text.Length>SessionChat.MaxCharacters)throw new InvalidDataException("Invalid session chat command.");}
if(command=="connectUnattended"&&!(data["control"] is bool))throw new InvalidDataException("Control requires a boolean choice.");
if(command=="setViewerZoom"){if(!(data["percent"] is int))throw new InvalidDataException("Zoom requires an integer percentage.");ViewerZoom.Validate((int)data["percent"]);}
if(command=="saveUpdatePreferences"&&(!(data["checks"] is bool)||!(data["mode"] is int)||(int)data["mode"]<0||(int)data["mode"]>2))throw new InvalidDataException("Invalid update preferences.");
if(command=="setCloseToTray"&&!(data["enabled"] is bool))throw new InvalidDataException("Close to tray requires a boolean choice.");
if(command=="setSharedDisplays")DisplayIds(data["ids"]);
if(command=="setViewerFullscreen"&&!(data["enabled"] is bool))throw new InvalidDataException("Full screen requires a boolean choice.");
// The checked byte cast throws OverflowException, not InvalidDataException, for values outside
// 0–255. DisplayProfile.For rejects any other unsupported quality.
if(command=="setDisplayQuality"){if(!(data["quality"] is int))throw new InvalidDataException("Display quality requires a profile.");DisplayProfile.For((DisplayQuality)checked((byte)(int)data["quality"]));}
// Action must be 1–9 and both operands ints before LiveSession.ValidateInput judges the
// combination.
if(command=="input"){object action;object a,b;if(!data.TryGetValue("action",out action)||!(action is int)||(int)action<1||(int)action>9||!data.TryGetValue("a",out a)||!(a is int)||!data.TryGetValue("b",out b)||!(b is int)||!LiveSession.ValidateInput((InputAction)(byte)(int)action,(int)a,(int)b))throw new InvalidDataException("Input outside supported bounds.");}}
/// <summary>
/// A credential is kept only when requested and the endpoint is unchanged by ordinal comparison;
/// two null endpoints also count as unchanged.
/// </summary>
public static bool KeepCredential(string previousEndpoint,string nextEndpoint,bool requested){return requested&&string.Equals(previousEndpoint,nextEndpoint,StringComparison.Ordinal);}}
public sealed class DesktopFailureException:InvalidOperationException{public DesktopFailureCode Code{get;private set;}public int NativeError{get;private set;}
/// <summary>
/// Undefined codes or negative errors throw ArgumentOutOfRangeException after the message has
/// already been built from them.
/// </summary>
public DesktopFailureException(DesktopFailureCode code,int nativeError):base("Desktop operation stopped: "+code+" (Windows error "+nativeError+")."){if(!Enum.IsDefined(typeof(DesktopFailureCode),code)||nativeError<0)throw new ArgumentOutOfRangeException();
Code=code;NativeError=nativeError;}
/// <summary>
/// A pause is either an explicit ProtectedDesktop failure or DesktopUnavailable with native error
/// 5.
/// </summary>
public bool IsProtectedDesktopPause{get{return Code==DesktopFailureCode.ProtectedDesktop||Code==DesktopFailureCode.DesktopUnavailable&&NativeError==5;}}
/// <summary>
/// Writes Code then NativeError as two Int32 values; Decode accepts only an 8-byte payload.
/// </summary>
public byte[] Encode(){return Wire.Encode(writer=>{writer.Write((int)Code);writer.Write(NativeError);});}
public static DesktopFailureException Decode(byte[] data){if(data==null||data.Length!=8)throw new InvalidDataException("Invalid desktop failure payload.");
// The reader checks values itself, so bad input surfaces as InvalidDataException instead of the
// constructor's exception.
DesktopFailureException failure=null;Wire.Decode(data,reader=>{int code=reader.ReadInt32();int error=reader.ReadInt32();if(!Enum.IsDefined(typeof(DesktopFailureCode),code)||error<0)throw new InvalidDataException("Invalid desktop failure code.");
failure=new DesktopFailureException((DesktopFailureCode)code,error);});return failure;}}
public static class DeviceAccessProfile{public const string ViewOnly="view-only";public const string AttendedFull="attended-full";public const string UnattendedFull="unattended-full";
public const string InvitedView="invited-view";public const string InvitedControl="invited-control";
/// <summary>
/// Only the three non-invited profiles pass; invited and "custom" values are admitted by
/// ValidateRequest instead.
/// </summary>
public static string Validate(string value){if(value!=ViewOnly&&value!=AttendedFull&&value!=UnattendedFull)throw new InvalidDataException("Choose a supported device access profile.");
return value;}
public static bool IsInvited(string value){return value==InvitedView||value==InvitedControl;}
/// <summary>
/// Non-invited profiles allow every scope; invited-view allows only View, and invited-control
/// allows View and Control.
/// </summary>
public static bool AllowsInvitationScope(string profile,PermissionScope scope){return !IsInvited(profile)||scope==PermissionScope.View||(profile==InvitedControl&&scope==PermissionScope.Control);}
public static string ValidateRequest(string value){if(value=="custom"||IsInvited(value))return value;return Validate(value);}}
/// <summary>
/// approvedMask starts as FullRequest, so Control and Clipboard decisions use the full request
/// until a selection is recorded.
/// </summary>
public sealed class DeviceProfileConsent{private readonly string profile;private bool fullApproved;private const int FullRequest=9;private int approvedMask=FullRequest;public DeviceProfileConsent(string profile){this.profile=DeviceAccessProfile.ValidateRequest(profile);}
public bool? SavedDecision(PermissionScope scope){
if(!DeviceAccessProfile.AllowsInvitationScope(profile,scope))return false;
// Returns false for refused scopes, a stored answer for Control or Clipboard after an approved
// attended-full view, and null when the user must still be asked.
if(profile==DeviceAccessProfile.ViewOnly&&scope!=PermissionScope.View)return false;if(profile==DeviceAccessProfile.AttendedFull&&fullApproved&&(scope==PermissionScope.Control||scope==PermissionScope.Clipboard))return (approvedMask&PermissionBatch.Bit(scope))!=0;return null;}
/// <summary>
/// Only attended-full can carry approval forward, and a later refusal clears it.
/// </summary>
public void RecordViewDecision(bool allowed){fullApproved=profile==DeviceAccessProfile.AttendedFull&&allowed;}
/// <summary>
/// PermissionBatch.Subset is called with FullRequest and the selection before the mask is stored.
/// </summary>
public void RecordViewDecision(bool allowed,int selected){PermissionBatch.Subset(FullRequest,selected);approvedMask=selected;RecordViewDecision(allowed);}
public bool CombinedApproval{get{return profile==DeviceAccessProfile.AttendedFull;}}}
public static class DeviceNickname{public const int MaxLength=48;
/// <summary>
/// Null or whitespace-only input means no nickname and returns null rather than throwing.
/// </summary>
public static string Normalize(string value){
if(value==null)return null;
string text=value.Trim();if(text.Length==0)return null;if(text.Length>MaxLength)
throw new InvalidDataException("Use up to 48 characters for the device nickname.");
// A surrogate not forming a valid pair at this position is rejected.
bool visible=false;for(int i=0;i<text.Length;i++){if(char.IsSurrogate(text[i])&&!char.IsSurrogatePair(text,i))
throw new InvalidDataException("Enter a valid device nickname.");
var category=CharUnicodeInfo.GetUnicodeCategory(text,i);
if(category==UnicodeCategory.Control||category==UnicodeCategory.Format||category==UnicodeCategory.LineSeparator||
category==UnicodeCategory.ParagraphSeparator)throw new InvalidDataException("Use a single line of visible text for the device nickname.");
// At least one character must be something other than a space separator or a combining or
// enclosing mark.
if(category!=UnicodeCategory.SpaceSeparator&&category!=UnicodeCategory.NonSpacingMark&&
category!=UnicodeCategory.SpacingCombiningMark&&category!=UnicodeCategory.EnclosingMark)visible=true;
// Skips the low half of a surrogate pair already classified.
if(char.IsHighSurrogate(text[i]))i++;
}if(!visible)throw new InvalidDataException("Use visible text for the device nickname.");
// Length is checked again after NFC composition, since the composed text is what is returned.
text=text.Normalize(System.Text.NormalizationForm.FormC);
if(text.Length>MaxLength)throw new InvalidDataException("Use up to 48 characters for the device nickname.");return text;}}
public sealed class DisplayProfile{public readonly int Width,Height,JpegQuality,DelayMilliseconds;
private DisplayProfile(int width,int height,int jpeg,int delay){Width=width;Height=height;JpegQuality=jpeg;DelayMilliseconds=delay;}
public int RemainingDelay(int elapsedMilliseconds){return RemainingDelay(elapsedMilliseconds,false);}
public int RemainingDelay(int elapsedMilliseconds,bool recentInput){
if(elapsedMilliseconds<0)throw new ArgumentOutOfRangeException("elapsedMilliseconds");
// Recent input caps the interval at 150 ms. Example: Balanced (166) with 40 ms elapsed waits 126
// ms normally and 110 ms after input; DataSaver with 400 ms elapsed waits 0.
int interval=recentInput?Math.Min(DelayMilliseconds,150):DelayMilliseconds;
return Math.Max(0,interval-elapsedMilliseconds);}
/// <summary>
/// Each call builds a new profile; values outside the three qualities throw InvalidDataException.
/// </summary>
public static DisplayProfile For(DisplayQuality quality){switch(quality){
case DisplayQuality.DataSaver:return new DisplayProfile(1280,720,55,333);
case DisplayQuality.Balanced:return new DisplayProfile(1920,1080,80,166);
case DisplayQuality.High:return new DisplayProfile(3840,2160,95,120);
default:throw new InvalidDataException("Unsupported display quality.");}}}}
