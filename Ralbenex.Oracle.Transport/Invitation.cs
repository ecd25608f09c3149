/*
 * Builds and checks the short-lived invitation text that one device pastes to another, and asks a
 * gateway to create the room the invitation points at. GatewayRoom.Create posts an owner key to
 * the gateway's room API and returns a room endpoint with distinct host and controller keys.
 * SessionInvitation carries that endpoint, both device pins, a join key and an expiry, and travels
 * as a prefixed, unpadded URL-safe Base64 encoding of JSON. Both types accept only expiries at
 * most five minutes ahead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Ralbenex.Oracle.Transport {
 public sealed class SessionInvitation {
  public int Version{get;set;}public string Endpoint{get;set;}public string HostPin{get;set;}public string RecipientPin{get;set;}public string JoinKey{get;set;}public DateTime ExpiresUtc{get;set;}
  public void Validate(string ownPin,DateTime now) {
   if(Version!=1||String.IsNullOrEmpty(Endpoint)||Endpoint.Length>512)throw new InvalidDataException("Unsupported invitation.");Uri uri=new Uri(Endpoint);RelayStream.ValidateEndpoint(uri);
   // The endpoint must be a room path: /oracle/r/ followed by 32 lowercase hex digits. Pins are
   // normalized in place, so a validated invitation holds uppercase pins without separators.
   if(!Regex.IsMatch(uri.AbsolutePath,"^/oracle/r/[a-f0-9]{32}$"))throw new InvalidDataException("Expected a session invitation.");HostPin=Identity.NormalizePin(HostPin);RecipientPin=Identity.NormalizePin(RecipientPin);string own=Identity.NormalizePin(ownPin);
   // The invitation must name this device as recipient and a different device as host. Only
   // Utc-kind expiries pass, and they must be strictly after now and no more than five minutes
   // later.
   if(RecipientPin!=own||HostPin==RecipientPin)throw new InvalidDataException("This invitation is for a different device.");if(ExpiresUtc.Kind!=DateTimeKind.Utc||ExpiresUtc<=now||ExpiresUtc>now.AddMinutes(5))throw new InvalidDataException("Invitation expired or its clock is invalid. Ask the host for a new invitation.");
   if(!ValidKey(JoinKey))throw new InvalidDataException("Invalid invitation key.");
  }
  /// <summary>
  /// Join keys are 64 hex digits in either case; \A and \z reject a trailing newline that $ would
  /// allow.
  /// </summary>
  public static bool ValidKey(string value) { return value!=null && Regex.IsMatch(value,"\\A[a-fA-F0-9]{64}\\z"); }
  public string Encode() {
   // Encode validates against its own recipient pin, so the device check always passes, but every
   // other rule still applies to the data written.
   Validate(RecipientPin,DateTime.UtcNow);string json;Dictionary<string,object> value=new Dictionary<string,object>{{"v",Version},{"endpoint",Endpoint},{"host",HostPin},{"recipient",RecipientPin},{"key",JoinKey},{"expires",ExpiresUtc.ToString("o",CultureInfo.InvariantCulture)}};
   json=(new JavaScriptSerializer()).Serialize(value);
   // URL-safe form: trailing '=' is removed and '+' and '/' become '-' and '_'.
   return "oracle-invite-v1:"+Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+','-').Replace('/','_');
  }
  public static SessionInvitation Parse(string text,string ownPin,DateTime now) {
   if(text==null||text.Length>4096||!text.Trim().StartsWith("oracle-invite-v1:",StringComparison.Ordinal))throw new InvalidDataException("Paste a valid Oracle invitation.");
   // 17 is the length of the prefix. Padding is restored to a multiple of four: an encoded length
   // of 10 becomes (10+3)/4*4 = 12, so two '=' are added.
   string encoded=text.Trim().Substring(17).Replace('-','+').Replace('_','/');encoded=encoded.PadRight((encoded.Length+3)/4*4,'=');
   string json=(new UTF8Encoding(false,true)).GetString(Convert.FromBase64String(encoded));
   JavaScriptSerializer serializer=new JavaScriptSerializer{MaxJsonLength=4096,RecursionLimit=8};Dictionary<string,object> data=serializer.Deserialize<Dictionary<string,object>>(json);
   // Exactly six entries are required. A wrong key name then fails at the indexer and a non-string
   // value fails at the cast, both as exceptions other than InvalidDataException.
   if(data==null||data.Count!=6)throw new InvalidDataException("Invalid invitation fields.");
   // RoundtripKind keeps a trailing Z as Utc kind; an offset such as +02:00 yields Local kind,
   // which Validate rejects.
   SessionInvitation invitation=new SessionInvitation{Version=Convert.ToInt32(data["v"],CultureInfo.InvariantCulture),Endpoint=(string)data["endpoint"],HostPin=(string)data["host"],RecipientPin=(string)data["recipient"],JoinKey=(string)data["key"],ExpiresUtc=DateTime.ParseExact((string)data["expires"],"o",CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind)};
   invitation.Validate(ownPin,now);return invitation;
  }
 }
 public sealed class GatewayRoom {
  public string Endpoint;public string HostKey;public string ControllerKey;public DateTime ExpiresUtc;
  public static GatewayRoom Create(Uri gateway,string ownerKey) {
   // The gateway must be a bare /oracle endpoint, and the owner key must have the join-key format.
   RelayStream.ValidateEndpoint(gateway);if(gateway.AbsolutePath!="/oracle"||!SessionInvitation.ValidKey(ownerKey))throw new ArgumentException("Configure the gateway owner credential first.");
   // The API is reached over https when the gateway uses wss and over http otherwise, on the same
   // host and port.
   Uri api=new UriBuilder(gateway){Scheme=gateway.Scheme=="wss"?"https":"http",Path="/v1/rooms"}.Uri;
   HttpWebRequest request=(HttpWebRequest)WebRequest.Create(api);request.Method="POST";request.ContentLength=0;request.AllowAutoRedirect=false;request.Timeout=15000;request.ReadWriteTimeout=15000;request.Headers[HttpRequestHeader.Authorization]="Bearer "+ownerKey;
   using(HttpWebResponse response=(HttpWebResponse)request.GetResponse()){
    // Only 201 Created is accepted; when ContentLength is unknown, the 4096-byte limit is enforced
    // again while reading.
    if(response.StatusCode!=HttpStatusCode.Created||response.ContentLength>4096)throw new IOException("Gateway could not create a session.");
    using(Stream stream=response.GetResponseStream())using(MemoryStream memory=new MemoryStream()){byte[] buffer=new byte[1024];int count;while((count=stream.Read(buffer,0,buffer.Length))>0){if(memory.Length+count>4096)throw new InvalidDataException("Gateway response too large.");memory.Write(buffer,0,count);}
     var data=(new JavaScriptSerializer{MaxJsonLength=4096,RecursionLimit=8}).Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(memory.ToArray()));string id=(string)data["id"];if(!Regex.IsMatch(id,"\\A[a-f0-9]{32}\\z"))throw new InvalidDataException("Invalid room identifier.");
     // The room endpoint keeps the gateway's scheme and authority with the room path; an
     // expiresUtc without an offset is read as UTC.
     var room=new GatewayRoom{Endpoint=new UriBuilder(gateway){Path="/oracle/r/"+id}.Uri.AbsoluteUri,HostKey=(string)data["hostKey"],ControllerKey=(string)data["controllerKey"],ExpiresUtc=DateTime.Parse((string)data["expiresUtc"],CultureInfo.InvariantCulture,DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal)};
     // The host and controller keys must both be valid and must differ, and the expiry must fall
     // within the next five minutes.
     if(!SessionInvitation.ValidKey(room.HostKey)||!SessionInvitation.ValidKey(room.ControllerKey)||room.HostKey==room.ControllerKey||room.ExpiresUtc<=DateTime.UtcNow||room.ExpiresUtc>DateTime.UtcNow.AddMinutes(5))throw new InvalidDataException("Invalid session credentials.");return room;
    }}}
 }
}
