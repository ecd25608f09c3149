using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Ralbenex.Oracle.Transport;

namespace Ralbenex.Oracle.Windows {
/// <summary>Stores the unattended host policy protected for the current user.</summary>
public sealed class NativeUnattendedStore {
 readonly string path, pin, pausePath;
 public NativeUnattendedStore(string directory,string ownPin){Directory.CreateDirectory(directory);pin=Identity.NormalizePin(ownPin);path=Path.Combine(directory,"unattended-host.dpapi");pausePath=Path.Combine(directory,"unattended-paused");}
 /// <summary>
 /// Read through ProtectedJson (size checked before decrypting, strict UTF-8, decrypted bytes
 /// cleared). A pause marker overrides the stored policy.
 /// </summary>
 public NativeUnattendedLocal Load(){var value=ProtectedJson.Load<NativeUnattendedLocal>(path,16384,"Invalid saved host policy.");if(value==null)return null;value.Validate(pin);if(File.Exists(pausePath)){value.Paused=true;value.AllowActivation=false;}return value;}
 /// <summary>
 /// Written through ProtectedJson, so the existing file is never left half-written. The
 /// 16384-byte cap matches the one Load enforces.
 /// </summary>
 public void Save(NativeUnattendedLocal value){value.Validate(pin);ProtectedJson.Save(path,value,16384,"Saved policy exceeds bounds.");}
 /// <summary>
 /// Only the marker's existence is read, never its content.
 /// </summary>
 public void Pause(){using(var stream=new FileStream(pausePath,FileMode.Create,FileAccess.Write,FileShare.None)){stream.WriteByte(1);stream.Flush(true);}}
 /// <summary>
 /// The policy is saved before the pause marker is removed, so a failing save leaves the host
 /// paused.
 /// </summary>
 public void Enable(NativeUnattendedLocal value){Save(value);if(File.Exists(pausePath))File.Delete(pausePath);}
 /// <summary>
 /// The pause marker is kept, so a later save still loads as paused until Enable runs.
 /// </summary>
 public void Clear(){if(File.Exists(path))File.Delete(path);}
}
static class WaveNative {
 internal const uint Success=0,CallbackEvent=0x00050000u;
 /// <summary>
 /// Pack=2 keeps the 18-byte WAVEFORMATEX layout.
 /// </summary>
 [StructLayout(LayoutKind.Sequential,Pack=2)] internal struct Format{public ushort Tag,Channels;public uint Samples,Bytes;public ushort Align,Bits,Extra;}
 [StructLayout(LayoutKind.Sequential)] internal struct Header{public IntPtr Data;public uint Length,Recorded;public UIntPtr User;public uint Flags,Loops;public IntPtr Next;public UIntPtr Reserved;}
 internal static readonly int HeaderSize=Marshal.SizeOf(typeof(Header));
 [DllImport("winmm.dll",SetLastError=false)] internal static extern uint waveInGetNumDevs();
 [DllImport("winmm.dll",SetLastError=false)] internal static extern uint waveOutGetNumDevs();
 [DllImport("winmm.dll",SetLastError=false)] internal static extern uint waveInOpen(out IntPtr handle,uint device,ref Format format,IntPtr callback,IntPtr instance,uint flags);
 [DllImport("winmm.dll",SetLastError=false)] internal static extern uint waveInPrepareHeader(IntPtr handle,IntPtr header,int size);
 [DllImport("winmm.dll",SetLastError=false)] internal static extern uint waveInUnprepareHeader(IntPtr handle,IntPtr header,int size);
 [DllImport("winmm.dll",SetLastError=false)] internal static extern uint waveInAddBuffer(IntPtr handle,IntPtr header,int size);
 [DllImport("winmm.dll",SetLastError=false)] internal static extern uint waveInStart(IntPtr handle);
 [DllImport("winmm.dll",SetLastError=false)] internal static extern uint waveInStop(IntPtr handle);
 [DllImport("winmm.dll",SetLastError=false)] internal static extern uint waveInReset(IntPtr handle);
 [DllImport("winmm.dll",SetLastError=false)] internal static extern uint waveInClose(IntPtr handle);
 [DllImport("winmm.dll",SetLastError=false)] internal static extern uint waveOutOpen(out IntPtr handle,uint device,ref Format format,IntPtr callback,IntPtr instance,uint flags);
 [DllImport("winmm.dll",SetLastError=false)] internal static extern uint waveOutPrepareHeader(IntPtr handle,IntPtr header,int size);
 [DllImport("winmm.dll",SetLastError=false)] internal static extern uint waveOutUnprepareHeader(IntPtr handle,IntPtr header,int size);
 [DllImport("winmm.dll",SetLastError=false)] internal static extern uint waveOutWrite(IntPtr handle,IntPtr header,int size);
 [DllImport("winmm.dll",SetLastError=false)] internal static extern uint waveOutReset(IntPtr handle);
 [DllImport("winmm.dll",SetLastError=false)] internal static extern uint waveOutClose(IntPtr handle);
 /// <summary>
 /// 16 kHz mono 16-bit PCM needs 2 bytes per frame and 16000 × 2 = 32000 bytes per second.
 /// </summary>
 internal static Format Pcm(){return new Format{Tag=1,Channels=1,Samples=16000,Bytes=32000,Align=2,Bits=16};}
 internal static void Check(uint result){if(result!=Success)throw new InvalidOperationException("The Windows audio device is unavailable or access was denied.");}
 internal sealed class Block {
  /// <summary>
  /// The header lives in unmanaged memory so it stays put while the driver holds it.
  /// </summary>
  public readonly IntPtr Data,Pointer;public Block(int size){Data=Marshal.AllocHGlobal(size);Pointer=Marshal.AllocHGlobal(HeaderSize);Marshal.StructureToPtr(new Header{Data=Data,Length=(uint)size},Pointer,false);}
  public Header Read(){return (Header)Marshal.PtrToStructure(Pointer,typeof(Header));}
  public void Free(){Marshal.FreeHGlobal(Pointer);Marshal.FreeHGlobal(Data);}
 }
}
/// <summary>Plays bounded, validated PCM audio blocks.</summary>
public sealed class PcmSpeaker : IPcmSpeaker,IDisposable {
 readonly object gate=new object();IntPtr handle;readonly List<WaveNative.Block> blocks=new List<WaveNative.Block>();
 public bool Available{get{return WaveNative.waveOutGetNumDevs()>0;}}
 /// <summary>
 /// Each block holds at most 3200 bytes, which is 100 ms at 32000 bytes/s. Finished blocks (done
 /// flag 1) are reclaimed first. With three still queued, the new audio is dropped rather than
 /// queued. A block whose write fails stays listed so Stop can unprepare it.
 /// </summary>
 public void Write(byte[] pcm){if(pcm==null||pcm.Length<2||pcm.Length>3200||pcm.Length%2!=0)throw new ArgumentException("PCM audio outside bounds.");lock(gate){if(handle==IntPtr.Zero){var format=WaveNative.Pcm();WaveNative.Check(WaveNative.waveOutOpen(out handle,0xffffffff,ref format,IntPtr.Zero,IntPtr.Zero,0));}for(int i=blocks.Count-1;i>=0;i--)if((blocks[i].Read().Flags&1)!=0&&WaveNative.waveOutUnprepareHeader(handle,blocks[i].Pointer,WaveNative.HeaderSize)==WaveNative.Success){blocks[i].Free();blocks.RemoveAt(i);}if(blocks.Count>=3)return;var block=new WaveNative.Block(pcm.Length);Marshal.Copy(pcm,0,block.Data,pcm.Length);var result=WaveNative.waveOutPrepareHeader(handle,block.Pointer,WaveNative.HeaderSize);if(result!=WaveNative.Success){block.Free();WaveNative.Check(result);}blocks.Add(block);WaveNative.Check(WaveNative.waveOutWrite(handle,block.Pointer,WaveNative.HeaderSize));}}
 /// <summary>
 /// Reset marks every queued block done. A block that fails to unprepare stays listed and keeps the
 /// handle open, so a later Write reuses it instead of opening a second device.
 /// </summary>
 public void Stop(){lock(gate){if(handle==IntPtr.Zero)return;WaveNative.waveOutReset(handle);for(int i=blocks.Count-1;i>=0;i--)if(WaveNative.waveOutUnprepareHeader(handle,blocks[i].Pointer,WaveNative.HeaderSize)==WaveNative.Success){blocks[i].Free();blocks.RemoveAt(i);}if(blocks.Count==0&&WaveNative.waveOutClose(handle)==WaveNative.Success)handle=IntPtr.Zero;}}
 public void Dispose(){Stop();}
}
/// <summary>Owns one Windows waveform-input device per capture.</summary>
public sealed class PcmCapture:IDisposable {
 public static bool Available{get{return WaveNative.waveInGetNumDevs()>0;}}
 public bool Running{get{return running;}}
 readonly object gate=new object();readonly List<WaveNative.Block> blocks=new List<WaveNative.Block>();
 IntPtr handle;AutoResetEvent signal;Thread worker;volatile bool running,cancelled;bool started;
 /// <summary>
 /// Each instance starts once; started is set before the availability check, so even a failed start
 /// cannot be retried. The driver signals the event when a buffer fills. Three 3200-byte buffers
 /// hold 300 ms. The cancelled checks stop a capture that Stop raced. The worker copies buffers
 /// under the lock but calls receive outside it, and clears each chunk afterwards, so a receiver
 /// must copy data it keeps.
 /// </summary>
 public void Start(Action<byte[]> receive,Action failed){lock(gate){if(started||cancelled||handle!=IntPtr.Zero)throw new InvalidOperationException("Use a fresh microphone capture for each start.");started=true;if(!Available)throw new InvalidOperationException("No Windows microphone is available.");try{signal=new AutoResetEvent(false);var format=WaveNative.Pcm();WaveNative.Check(WaveNative.waveInOpen(out handle,0xffffffff,ref format,signal.SafeWaitHandle.DangerousGetHandle(),IntPtr.Zero,WaveNative.CallbackEvent));for(int i=0;i<3;i++){var block=new WaveNative.Block(3200);var result=WaveNative.waveInPrepareHeader(handle,block.Pointer,WaveNative.HeaderSize);if(result!=WaveNative.Success){block.Free();WaveNative.Check(result);}blocks.Add(block);WaveNative.Check(WaveNative.waveInAddBuffer(handle,block.Pointer,WaveNative.HeaderSize));}if(cancelled)throw new OperationCanceledException();running=true;WaveNative.Check(WaveNative.waveInStart(handle));if(cancelled)throw new OperationCanceledException();worker=new Thread(()=>{try{while(running){signal.WaitOne(120);var chunks=new List<byte[]>();lock(gate){if(!running)break;foreach(var block in blocks){var header=block.Read();if((header.Flags&1)==0)continue;int used=(int)header.Recorded;if(used>=2&&used<=3200&&used%2==0){var data=new byte[used];Marshal.Copy(block.Data,data,0,used);chunks.Add(data);}if(running)WaveNative.Check(WaveNative.waveInAddBuffer(handle,block.Pointer,WaveNative.HeaderSize));}}foreach(var chunk in chunks){try{if(running)receive(chunk);}finally{Array.Clear(chunk,0,chunk.Length);}}}}catch{running=false;failed();}finally{Stop();}});worker.IsBackground=true;worker.Start();}catch{Stop();throw;}}}
 /// <summary>
 /// Flags are set and the event is signalled first so the worker leaves its loop. Reset returns
 /// queued buffers. If the worker does not exit within 1.5 s, the buffers and handle are left as
 /// they are, since the driver may still use them. The handle is closed only once every header is
 /// unprepared, and the event is disposed only after the handle is closed.
 /// </summary>
 public void Stop(){cancelled=true;running=false;lock(gate){if(signal!=null)signal.Set();}lock(gate){if(handle!=IntPtr.Zero){WaveNative.waveInStop(handle);WaveNative.waveInReset(handle);}}var thread=worker;if(thread!=null&&thread.IsAlive&&thread!=Thread.CurrentThread&&!thread.Join(1500))return;lock(gate){if(handle!=IntPtr.Zero){for(int i=blocks.Count-1;i>=0;i--)if(WaveNative.waveInUnprepareHeader(handle,blocks[i].Pointer,WaveNative.HeaderSize)==WaveNative.Success){blocks[i].Free();blocks.RemoveAt(i);}if(blocks.Count==0&&WaveNative.waveInClose(handle)==WaveNative.Success)handle=IntPtr.Zero;}}lock(gate){if(handle==IntPtr.Zero&&signal!=null){signal.Dispose();signal=null;}worker=null;}}
 public void Dispose(){Stop();}
}
/// <summary>Calculates and verifies normalized pointer coordinates.</summary>
public static class PointerGeometry {
 public static bool TryNormalize(System.Drawing.Point location,System.Drawing.Size viewport,System.Drawing.Size image,out System.Drawing.Point normalized){
  // The image is fitted inside the viewport and centred, so points in the bars return false.
  // Example: viewport 800x600 and image 1600x900 give scale 0.5 and a 75-pixel bar top and bottom.
  // Point (400,300) maps to (0.5,0.5), which gives (32768,32768).
  normalized=System.Drawing.Point.Empty;if(viewport.Width<=0||viewport.Height<=0||image.Width<=0||image.Height<=0)return false;var scale=Math.Min((double)viewport.Width/image.Width,(double)viewport.Height/image.Height);var width=image.Width*scale;var height=image.Height*scale;var x=(location.X-(viewport.Width-width)/2)/width;var y=(location.Y-(viewport.Height-height)/2)/height;if(x<0||x>1||y<0||y>1)return false;normalized=new System.Drawing.Point((int)Math.Round(x*65535),(int)Math.Round(y*65535));return true;
 }
 /// <summary>
 /// Maps 0..65535 onto the first through last pixel, so x=65535 on a 1920-wide display at Left 0
 /// gives 1919. The checked block guards the offset addition.
 /// </summary>
 public static System.Drawing.Point PhysicalPoint(System.Drawing.Rectangle display,int x,int y){if(display.Width<1||display.Height<1||display.Width>16384||display.Height>16384||x<0||x>65535||y<0||y>65535)throw new ArgumentOutOfRangeException("display");return checked(new System.Drawing.Point(display.Left+(int)Math.Round(x/65535d*(display.Width-1)),display.Top+(int)Math.Round(y/65535d*(display.Height-1))));}
 /// <summary>
 /// Targets over this program's own window are refused. The cursor must land within 1 pixel of the
 /// target, and the move still counts as failed if the reported point is over the own window.
 /// </summary>
 public static bool MoveVerified(System.Drawing.Point target,Func<System.Drawing.Point,bool> ownWindow,Func<System.Drawing.Point,bool> move,Func<System.Drawing.Point> read){if(ownWindow(target))return false;if(!move(target))throw new DesktopFailureException(DesktopFailureCode.PointerMoveRejected,0);var reported=read();if(Math.Abs((long)reported.X-target.X)>1||Math.Abs((long)reported.Y-target.Y)>1)throw new DesktopFailureException(DesktopFailureCode.PointerPositionMismatch,0);return !ownWindow(reported);}
}
public sealed class OracleRelease {public string Version,Url,Sha256,Title,PublisherCertificateSha256;public string[] Notes;public long Bytes,PublishedAt;public bool PublisherSigned;}
public sealed class ReleaseCatalog {
 public long Sequence,ExpiresAt;public OracleRelease[] Releases;public const string Endpoint="https://updates.example/downloads/windows/updates.json";
 static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=131072,RecursionLimit=12};
 /// <summary>
 /// The object must have exactly these keys, with no extras and none missing.
 /// </summary>
 static Dictionary<string,object> Object(object value,params string[] fields){var item=value as Dictionary<string,object>;if(item==null||item.Count!=fields.Length||fields.Any(f=>!item.ContainsKey(f)))throw new InvalidDataException("Unexpected release fields.");return item;}
 static string Text(Dictionary<string,object> item,string key,int max){var value=item[key] as string;if(String.IsNullOrWhiteSpace(value)||value.Length>max||value.Any(c=>Char.IsControl(c)))throw new InvalidDataException("Invalid release text.");return value;}
 /// <summary>
 /// The serializer gives int or long for whole numbers, so fractions and strings are rejected.
 /// </summary>
 static long Integer(Dictionary<string,object> item,string key){var value=item[key];if(!(value is int)&&!(value is long))throw new InvalidDataException("Invalid release number.");return Convert.ToInt64(value);}
 /// <summary>
 /// Three parts of 0..9999 with no leading zeros, so equal strings mean equal versions. Duplicate
 /// detection relies on this.
 /// </summary>
 public static Version VersionOf(string value){Version parsed;if(value==null||!System.Text.RegularExpressions.Regex.IsMatch(value,"^(0|[1-9][0-9]{0,3})\\.(0|[1-9][0-9]{0,3})\\.(0|[1-9][0-9]{0,3})$")||!Version.TryParse(value,out parsed))throw new InvalidDataException("Invalid release version.");return parsed;}
 /// <summary>
 /// The base64 round trip rejects non-canonical encodings. 384 bytes is one 3072-bit RSA signature.
 /// The payload is parsed only after the signature checks out. Times are in milliseconds: 300000
 /// allows 5 minutes of clock skew, and 2678400000 caps validity at 31 days. A sequence below
 /// minimumSequence is a rollback. Each URL must be exactly the one derived from its version, and
 /// releases come back newest first.
 /// </summary>
 public static ReleaseCatalog Verify(string envelope,string publicKey,long now,long minimumSequence){if(envelope==null||envelope.Length>131072)throw new InvalidDataException("Release catalog exceeds bounds.");var wrapper=Object(Json.DeserializeObject(envelope),"payload","signature");var payload=Text(wrapper,"payload",100000);var signature=Text(wrapper,"signature",1024);var bytes=Convert.FromBase64String(payload);var signed=Convert.FromBase64String(signature);if(Convert.ToBase64String(bytes)!=payload||bytes.Length>65536||Convert.ToBase64String(signed)!=signature||signed.Length!=384)throw new InvalidDataException("Invalid release signature encoding.");using(var key=new RSACryptoServiceProvider()){key.PersistKeyInCsp=false;key.FromXmlString(publicKey);if(key.KeySize!=3072||!key.VerifyData(bytes,CryptoConfig.MapNameToOID("SHA256"),signed))throw new InvalidDataException("Release catalog signature failed.");}var data=Object(Json.DeserializeObject(new UTF8Encoding(false,true).GetString(bytes)),"schemaVersion","appId","channel","sequence","publishedAt","expiresAt","releases");var sequence=Integer(data,"sequence");var publishedAt=Integer(data,"publishedAt");var expiresAt=Integer(data,"expiresAt");if(Integer(data,"schemaVersion")!=1||Text(data,"appId",16)!="oracle"||Text(data,"channel",16)!="preview"||sequence<1||sequence<minimumSequence||publishedAt>now+300000||publishedAt<0||expiresAt<=now||expiresAt<=publishedAt||expiresAt-publishedAt>2678400000L)throw new InvalidDataException("Release catalog is expired, rolled back or unsupported.");var entries=data["releases"] as object[];if(entries==null||entries.Length<1||entries.Length>20)throw new InvalidDataException("Invalid release list.");var releases=new List<OracleRelease>();var versions=new HashSet<string>();foreach(var entry in entries){var item=Object(entry,"version","url","sha256","bytes","publishedAt","title","notes","publisherSigned","publisherCertificateSha256");var version=Text(item,"version",20);VersionOf(version);if(!versions.Add(version))throw new InvalidDataException("Duplicate release version.");var url=Text(item,"url",240);var expectedUrl="https://downloads.example/downloads/windows/Ralbenex.Oracle.Setup-"+version+".exe";var sha=Text(item,"sha256",64);var certificate=item["publisherCertificateSha256"] as string;var size=Integer(item,"bytes");var published=Integer(item,"publishedAt");if(url!=expectedUrl||!System.Text.RegularExpressions.Regex.IsMatch(sha,"^[a-f0-9]{64}$")||size<1024||size>67108864||published<0||published>publishedAt||!(item["publisherSigned"] is bool))throw new InvalidDataException("Invalid release artifact.");var signedIdentity=(bool)item["publisherSigned"];if(signedIdentity&&(certificate==null||!System.Text.RegularExpressions.Regex.IsMatch(certificate,"^[A-F0-9]{64}$"))||(!signedIdentity&&item["publisherCertificateSha256"]!=null))throw new InvalidDataException("Invalid publisher identity.");var notes=item["notes"] as object[];if(notes==null||notes.Length<1||notes.Length>12||notes.Any(n=>!(n is string)||String.IsNullOrWhiteSpace((string)n)||((string)n).Length>600||((string)n).Any(c=>Char.IsControl(c))))throw new InvalidDataException("Invalid release notes.");releases.Add(new OracleRelease{Version=version,Url=url,Sha256=sha,Bytes=size,PublishedAt=published,Title=Text(item,"title",120),Notes=notes.Cast<string>().ToArray(),PublisherSigned=signedIdentity,PublisherCertificateSha256=certificate});}return new ReleaseCatalog{Sequence=sequence,ExpiresAt=expiresAt,Releases=releases.OrderByDescending(r=>VersionOf(r.Version)).ToArray()};}
 /// <summary>
 /// Releases are sorted descending, so this returns the highest newer release, or null if none.
 /// </summary>
 public OracleRelease Available(string current){var version=VersionOf(current);return Releases.FirstOrDefault(r=>VersionOf(r.Version)>version);}
 /// <summary>
 /// An unsigned release is never installable.
 /// </summary>
 public static bool CanInstall(OracleRelease release,string current,bool idle,bool catalogCurrent){return release!=null&&catalogCurrent&&idle&&release.PublisherSigned&&VersionOf(release.Version)>VersionOf(current);}
}
/// <summary>Encodes a screen frame as JPEG within a size bound, lowering quality as needed.</summary>
public static class ScreenJpeg {public static byte[] Encode(System.Drawing.Bitmap image,int preferredQuality,int maximumBytes){if(image==null||preferredQuality<35||preferredQuality>95||maximumBytes<256)throw new ArgumentException("Unsupported JPEG profile.");var codec=Array.Find(System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders(),value=>value.FormatID==System.Drawing.Imaging.ImageFormat.Jpeg.Guid);int quality=preferredQuality;while(true){using(var memory=new MemoryStream()){using(var parameters=new System.Drawing.Imaging.EncoderParameters(1)){parameters.Param[0]=new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality,(long)quality);image.Save(memory,codec,parameters);if(memory.Length<=maximumBytes)return memory.ToArray();}}if(quality==35)throw new InvalidDataException("Frame could not fit the bounded transport. Choose a smaller profile.");quality=Math.Max(35,quality-15);}}}
}
