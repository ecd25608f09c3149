/*
 * Implements a device's side of an account service over HTTPS JSON. The device's X.509 identity
 * and its fingerprint sign challenge transcripts and decrypt the link credential. Linking runs
 * StartLink and then PollLink until a grant comes back. Every later action goes through Call,
 * which first posts a challenge, checks that the server's echoed transcript matches the request
 * and then posts the signed transcript to execute. Each response is parsed with strict helpers
 * that throw InvalidDataException on any missing, oversized or mismatched field, so callers either
 * get fully checked values or an exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Ralbenex.Oracle.Transport
{
	public sealed class NativeAccountClient
	{
		/// <summary>
		/// Every HTTP request is built by appending one of the four allowed paths to this origin.
		/// </summary>
		public const string Origin = "https://account.remote-desk.example";
		/// <summary>
		/// Unix time in milliseconds; every expiry window in this class is compared against it, so
		/// 360000 below means six minutes.
		/// </summary>
		public static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); } }
		/// <summary>
		/// Accepts only lowercase hex of the exact length: IsHex("ab12", 4) is true, while "AB12"
		/// or "ab1" fail.
		/// </summary>
		public static bool IsHex(string value, int length) { return value != null && value.Length == length && Regex.IsMatch(value, "\\A[a-f0-9]+\\z"); }
		/// <summary>
		/// Source of the RSA private key used for signing transcripts and decrypting the link
		/// envelope.
		/// </summary>
		private readonly X509Certificate2 identity;
		/// <summary>
		/// Fingerprint of the identity, computed once; server responses must name this value
		/// wherever they refer to this device.
		/// </summary>
		private readonly string ownPin;
		/// <summary>
		/// When set through the internal constructor, Post hands the path and payload to this
		/// delegate instead of making a network call.
		/// </summary>
		private readonly Func<string, object, Dictionary<string, object>> testTransport;

		public NativeAccountClient(X509Certificate2 identity) : this(identity, null) { }

		internal NativeAccountClient(X509Certificate2 identity, Func<string, object, Dictionary<string, object>> testTransport)
		{
			this.identity = identity;
			ownPin = Identity.Fingerprint(identity);
			this.testTransport = testTransport;
		}

		/// <summary>
		/// Turns any deserialized JSON value that is not an object into an InvalidDataException.
		/// </summary>
		private static Dictionary<string, object> Object(object value)
		{
			Dictionary<string, object> row = value as Dictionary<string, object>;
			if (row == null) throw new InvalidDataException("Invalid account response.");
			return row;
		}
		/// <summary>
		/// Requires a non-empty string of at most limit characters with no CR, LF or NUL; a missing
		/// key or a non-string value fails the same way as a bad one.
		/// </summary>
		private static string Text(Dictionary<string, object> row, string key, int limit)
		{
			object value; string text = row.TryGetValue(key, out value) ? value as string : null;
			if (string.IsNullOrEmpty(text) || text.Length > limit || text.IndexOfAny(new char[] { '\r', '\n', '\0' }) >= 0) throw new InvalidDataException("Invalid account response.");
			return text;
		}
		/// <summary>
		/// JavaScriptSerializer yields int for small whole numbers and long for larger ones, so
		/// both are accepted; fractional or string numbers are rejected.
		/// </summary>
		private static long Integer(object value)
		{
			if (value is long) return (long)value;
			if (value is int) return (int)value;
			throw new InvalidDataException("Invalid account time.");
		}
		private static long Time(Dictionary<string, object> row, string key)
		{
			object value; if (!row.TryGetValue(key, out value)) throw new InvalidDataException("Missing account time.");
			return Integer(value);
		}
		/// <summary>
		/// The pin must already be in normalized form, so a server value that would need
		/// normalizing is rejected rather than silently altered.
		/// </summary>
		private static string Pin(Dictionary<string, object> row, string key)
		{
			string value = Text(row, key, 64); if (value != Identity.NormalizePin(value)) throw new InvalidDataException("Invalid account device identity.");
			return value;
		}
		private static string Hex(Dictionary<string, object> row, string key, int length)
		{
			string value = Text(row, key, length); if (!IsHex(value, length)) throw new InvalidDataException("Invalid account response identifier."); return value;
		}
		/// <summary>
		/// A fresh serializer per call, capped at 65536 characters and 16 levels of nesting.
		/// </summary>
		private static JavaScriptSerializer Json()
		{ return new JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 16 }; }
		/// <summary>
		/// Both caps are enforced: the header check rejects a declared body over 64 KiB, and the
		/// loop also catches bodies with no or false length. With 2048-byte chunks, a stream
		/// growing past 65536 bytes throws before the chunk that crosses the limit is stored.
		/// </summary>
		private static Dictionary<string, object> Read(HttpWebResponse response)
		{
			if (response.ContentLength > 65536L) throw new IOException("Account response too large.");
			using (Stream stream = response.GetResponseStream())
			using (MemoryStream memory = new MemoryStream()) {
				byte[] chunk = new byte[2048]; int count;
				while ((count = stream.Read(chunk, 0, chunk.Length)) > 0) {
					if (memory.Length + count > 65536L) throw new IOException("Account response too large.");
					memory.Write(chunk, 0, count);
				}
				// The strict UTF-8 decoder throws on invalid byte sequences instead of
				// substituting characters.
				return Object(Json().DeserializeObject(new UTF8Encoding(false, true).GetString(memory.ToArray())));
			}
		}
		/// <summary>
		/// Sends one JSON POST and returns the parsed object, mapping HTTP failures to
		/// NativeAccountException.
		/// </summary>
		private Dictionary<string, object> Post(string path, object payload)
		{
			// Only these four endpoints are reachable; the check runs before the test transport so
			// tests see the same restriction.
			if (Array.IndexOf(new string[]{"/v1/native/link/start","/v1/native/link/poll","/v1/native/challenge","/v1/native/execute"}, path) < 0) throw new InvalidDataException("Unsupported account endpoint.");
			if (testTransport != null) return testTransport(path, payload);
			byte[] body = Encoding.UTF8.GetBytes(Json().Serialize(payload));
			// Challenge requests may carry larger action payloads, so they get 32 KiB instead of
			// 16 KiB.
			if (body.Length > (path == "/v1/native/challenge" ? 32768 : 16384)) throw new InvalidDataException("Account request too large.");
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Origin + path);
			// Redirects are not followed and no Windows credentials are sent; connection and
			// stream timeouts are 20 and 15 seconds.
			request.Method = "POST"; request.AllowAutoRedirect = false; request.UseDefaultCredentials = false; request.ContentType = "application/json"; request.Accept = "application/json"; request.ContentLength = body.Length; request.Timeout = 20000; request.ReadWriteTimeout = 15000;
			try {
				using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
				using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
					// Any status that reaches here other than 200 is treated as an outage.
					if (response.StatusCode != HttpStatusCode.OK) throw new IOException("Account service unavailable.");
					return Read(response);
				}
			}
			catch (WebException ex) {
				using (HttpWebResponse response = ex.Response as HttpWebResponse) {
					// No HTTP response at all (DNS, timeout, TLS) is turned into an exception from
					// the WebException status alone.
					if (response == null) throw NativeAccountException.FromTransportFailure(ex.Status);
					string name = "account_unavailable";
					// The server's error code is used only if it is a short lowercase name made of
					// letters and underscores; any parse failure keeps the default name, and the
					// swallowed exception keeps the status code from being lost.
					try { Dictionary<string, object> row = Read(response); string value = Text(row, "error", 60); if (Regex.IsMatch(value, "\\A[a-z_]+\\z")) name = value; }
					catch { }
					throw new NativeAccountException((int)response.StatusCode, name);
				}
			}
			finally { Array.Clear(body, 0, body.Length); }
		}
		/// <summary>
		/// Produces a base64 RSA PKCS#1 v1.5 SHA-256 signature over the UTF-8 transcript with the
		/// identity's private key.
		/// </summary>
		private string Sign(string transcript)
		{
			using (RSA key = identity.GetRSAPrivateKey())
			return Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(transcript), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
		}
		/// <summary>
		/// Server transcripts are JSON arrays; anything else is rejected before the fields are
		/// compared.
		/// </summary>
		private static IList Transcript(string text)
		{
			IList values = Json().DeserializeObject(text) as IList;
			if (values == null) throw new InvalidDataException("Invalid account challenge.");
			return values;
		}
		/// <summary>
		/// Registers this device's certificate under a display name and returns the pairing code
		/// the user confirms in the account site.
		/// </summary>
		public NativeLinkRequest StartLink(string name)
		{
			Dictionary<string,object> row=Post("/v1/native/link/start", new{certificate=Convert.ToBase64String(identity.Export(X509ContentType.Cert)),name=name});
			// The transcript is kept verbatim because PollLink later signs exactly this text.
			string id=Hex(row,"id",64),code=Text(row,"code",11),transcript=Text(row,"transcript",4096);long expiresAt=Time(row,"expiresAt");
			// The code must be two groups of five characters that exclude I, O, 0 and 1, the
			// fingerprint must be ours, and the expiry must fall within the next six minutes.
			if(!Regex.IsMatch(code,"\\A[A-HJ-NP-Z2-9]{5}-[A-HJ-NP-Z2-9]{5}\\z")||Pin(row,"fingerprint")!=ownPin||expiresAt<=Now||expiresAt>Now+360000)throw new InvalidDataException("Invalid account link request.");
			// The transcript must be a five-element array repeating the fixed label, request id,
			// our pin, the requested name and the expiry, so the signature later proves consent to
			// this exact link.
			IList values=Transcript(transcript);if(values.Count!=5||!ObjectEquals(values[0],"Ralbenex Oracle native account link v1")||!ObjectEquals(values[1],id)||!ObjectEquals(values[2],ownPin)||!ObjectEquals(values[3],name)||Integer(values[4])!=expiresAt)throw new InvalidDataException("Account link challenge does not match this device.");
			// The verification address is derived locally from the code without its dash, for
			// example "ABCDE-FGH23" gives "ABCDEFGH23", and the server's copy must equal it
			// exactly.
			string url="https://account.remote-desk.example/?page=devices#link="+code.Replace("-","");
			if(Text(row,"verificationUrl",256)!=url)throw new InvalidDataException("Invalid account link address.");
			return new NativeLinkRequest{Id=id,Code=code,Transcript=transcript,VerificationUrl=url,ExpiresAt=expiresAt};
		}
		private static bool ObjectEquals(object value,string expected){return value is string&&string.Equals((string)value,expected,StringComparison.Ordinal);}
		/// <summary>
		/// Returns null while the link is pending, so callers repeat the poll until a grant or an
		/// exception arrives.
		/// </summary>
		public NativeAccountGrant PollLink(NativeLinkRequest pending)
		{
			// An expired request fails locally with 410 without contacting the server.
			if(pending.ExpiresAt<=Now)throw new NativeAccountException(410,"native_link_expired");
			Dictionary<string,object> row=Post("/v1/native/link/poll",new{id=pending.Id,signature=Sign(pending.Transcript)});
			string state=Text(row,"state",16);if(state=="pending")return null;if(state!="linked"||Pin(row,"deviceId")!=ownPin)throw new InvalidDataException("Unexpected account link result.");
			// The grant arrives encrypted to this device's public key as exactly 384 bytes of
			// base64-decoded data.
			byte[] envelope=Convert.FromBase64String(Text(row,"encryptedGrant",512));if(envelope.Length!=384)throw new InvalidDataException("Invalid account credential envelope.");
			// OAEP with SHA-256 must match the server's encryption; a wrong key or padding makes
			// Decrypt throw.
			byte[] grant; using(var key=identity.GetRSAPrivateKey()){grant=key.Decrypt(envelope,RSAEncryptionPadding.OaepSHA256);}
			try{
				if(grant.Length!=32)throw new InvalidDataException("Invalid account credential.");
				// The 32 decrypted bytes become a 64-character lowercase hex string.
				NativeAccountGrant value=new NativeAccountGrant{Version=1,Fingerprint=ownPin,Grant=BitConverter.ToString(grant).Replace("-","").ToLowerInvariant(),Email=Text(row,"email",254),ExpiresAt=Time(row,"expiresAt")};
				// A grant valid for more than 24 hours from now is rejected as well as one that is
				// already expired.
				value.Validate(ownPin);if(!value.Current||value.ExpiresAt>Now+86400000L)throw new InvalidDataException("Invalid account link lifetime.");return value;
			}finally{Array.Clear(grant,0,grant.Length);}
		}
		/// <summary>
		/// Runs the two-step protocol: ask for a challenge bound to the action and payload, check
		/// it, then sign and execute it.
		/// </summary>
		private Dictionary<string,object> Call(NativeAccountGrant grant,string action,object payload,bool readOnlyRefresh=false)
		{
			// An expired grant is accepted only for a read-only sync refresh; every other action
			// needs a current grant and fails with 401 otherwise.
			grant.Validate(ownPin);if(!grant.Current&&(!readOnlyRefresh||action!="sync"))throw new NativeAccountException(401,"native_link_required");
			Dictionary<string,object> challenge=Post("/v1/native/challenge",new{deviceId=ownPin,grant=grant.Grant,action=action,payload=payload});
			// Browser answers and viewer requests carry large payloads, so their transcripts may
			// reach 32768 characters instead of 12288.
			string id=Hex(challenge,"id",64),transcript=Text(challenge,"transcript",((action=="browser-answer"||action=="viewer-request")?32768:12288));long expiresAt=Time(challenge,"expiresAt");
			// Payloads are compared by re-serializing both sides with the same serializer, so the
			// server must echo the same keys, order and values. The challenge must expire within
			// 90 seconds.
			IList values=Transcript(transcript);if(values.Count!=6||!ObjectEquals(values[0],"Ralbenex Oracle native action v1")||!ObjectEquals(values[1],id)||!ObjectEquals(values[2],ownPin)||!ObjectEquals(values[3],action)||Json().Serialize(values[4])!=Json().Serialize(payload)||Integer(values[5])!=expiresAt||expiresAt<=Now||expiresAt>Now+90000)throw new InvalidDataException("Account action challenge does not match the request.");
			// The execute response is returned unchecked; each caller validates the fields it
			// needs.
			return Post("/v1/native/execute",new{id=id,signature=Sign(transcript)});
		}
		/// <summary>
		/// A read-only sync that reports the device as not accepting and not browser hosting, and
		/// still works after the grant has expired.
		/// </summary>
		public NativeAccountSnapshot RefreshAccountLink(NativeAccountGrant grant)
		{
			return Sync(grant, false, false, true);
		}
		public NativeAccountSnapshot Sync(NativeAccountGrant grant, bool accepting = true, bool unattendedAccepting = false)
		{ return Sync(grant, accepting, unattendedAccepting, false); }
		/// <summary>
		/// Returns null for an absent or null nickname but throws for one that is too long or not
		/// already normalized.
		/// </summary>
		private static string ReadNickname(Dictionary<string, object> row, string key)
		{
			object value;
			if (!row.TryGetValue(key, out value) || value == null) return null;
			string text = value as string;
			if (text == null || text.Length > DeviceNickname.MaxLength || DeviceNickname.Normalize(text) != text) throw new InvalidDataException("Invalid device nickname.");
			return text;
		}
		/// <summary>
		/// Used where a bad nickname should not break the whole sync; it is shown as no nickname
		/// instead.
		/// </summary>
		private static string ReadOptionalNickname(Dictionary<string, object> row, string key)
		{
			try { return ReadNickname(row, key); } catch (InvalidDataException) { return null; }
		}
		/// <summary>
		/// Builds the account snapshot from one sync call, checking every list against size limits
		/// and ownership.
		/// </summary>
		private NativeAccountSnapshot Sync(NativeAccountGrant grant,bool accepting,bool unattendedAccepting,bool readOnlyRefresh)
		{
			// Protocol versions 2 and 1 announce invitation and viewer support; browserHosting is
			// false during a read-only refresh.
			Dictionary<string,object> row=Call(grant,"sync",new{accepting=accepting,unattendedAccepting=unattendedAccepting,browserHosting=!readOnlyRefresh,invitationProtocol=2,viewerProtocol=1},readOnlyRefresh);
			// The response must state remoteAccessGranted explicitly as false; a missing,
			// non-boolean or true value aborts the sync.
			object grantFlag;if(Pin(row,"deviceId")!=ownPin||!row.TryGetValue("remoteAccessGranted",out grantFlag)||!(grantFlag is bool)||(bool)grantFlag)throw new InvalidDataException("Unexpected account access grant.");
			// Lists are capped at 120 devices and 40 requests.
			IList devices=row["devices"] as IList,requestRows=row["requests"] as IList;if(devices==null||devices.Count>120||requestRows==null||requestRows.Count>40)throw new InvalidDataException("Account list exceeds bounds.");
			List<NativeAccountDevice> result=new List<NativeAccountDevice>();HashSet<string> pins=new HashSet<string>(StringComparer.Ordinal);long now=Now;
			foreach(object value in devices){
				// Duplicates are checked across all devices, including ones skipped below for
				// their platform.
				Dictionary<string,object> device=Object(value);string pin=Pin(device,"fingerprint");if(!pins.Add(pin))throw new InvalidDataException("Duplicate account identity.");
				// Device times are parsed before the platform filter, so a malformed time fails
				// the sync even for a skipped device. A missing linkExpiresAt becomes 0, which
				// means no link expiry.
				long lastSeen=Time(device,"lastSeen"),busyUntil=Time(device,"busyUntil"),linkExpiresAt=device.ContainsKey("linkExpiresAt")?Time(device,"linkExpiresAt"):0;
				// A missing platform counts as windows; other platforms are dropped silently.
				string platform=device.ContainsKey("platform")?Text(device,"platform",16):"windows";if(platform!="windows"&&platform!="android")continue;
				// Missing or non-boolean flags count as false, but AccessProfileSaved counts as
				// true unless it is an explicit false. Available needs all of the following:
				// accepting requests, not busy, seen within 45 seconds and an unexpired link. With
				// now at 1000000, lastSeen 960000 passes because it is at least 955000.
				// UnattendedAccepting stays null when the server omits it.
				result.Add(new NativeAccountDevice{Shared=device.ContainsKey("shared")&&device["shared"] is bool&&(bool)device["shared"],Fingerprint=pin,Name=Text(device,"name",64),Nickname=ReadOptionalNickname(device,"nickname"),CanEditNickname=device.TryGetValue("canEditNickname",out object editValue)&&editValue is bool&&(bool)editValue,AccessProfile=device.ContainsKey("accessProfile")?DeviceAccessProfile.ValidateRequest(Text(device,"accessProfile",32)):"view-only",AccessProfileSaved=!(device.TryGetValue("accessProfileSaved",out object savedValue)&&savedValue is bool)||(bool)savedValue,LastSeen=lastSeen,BusyUntil=busyUntil,LinkExpiresAt=linkExpiresAt,Platform=platform,BrowserHosting=device.ContainsKey("browserHosting")&&device["browserHosting"] is bool&&(bool)device["browserHosting"],Available=device.ContainsKey("acceptingRequests")&&device["acceptingRequests"] is bool&&(bool)device["acceptingRequests"]&&busyUntil<=now&&lastSeen>=now-45000&&(linkExpiresAt==0||linkExpiresAt>now),UnattendedAccepting=device.TryGetValue("unattendedAccepting",out object unattendedValue)&&unattendedValue is bool?(bool?)unattendedValue:null});
			}
			// Each session request must involve this device as host or controller and be in one of
			// five known states. Browser requests are appended after the ordinary ones. The
			// account email must match the grant's email ignoring case.
			List<NativeSessionRequest> requests=new List<NativeSessionRequest>();foreach(object value in requestRows){Dictionary<string,object> item=Object(value);NativeSessionRequest request=new NativeSessionRequest{Id=Hex(item,"id",64),Host=Pin(item,"host"),Controller=Pin(item,"controller"),State=Text(item,"state",16),ExpiresAt=Time(item,"expiresAt")};if(request.Host!=ownPin&&request.Controller!=ownPin)throw new InvalidDataException("Session request belongs to another device.");if(Array.IndexOf(new string[]{"authorizing","requested","allocating","ready","failed"},request.State)<0)throw new InvalidDataException("Unknown session request state.");ReadRequestMode(item,request);requests.Add(request);}ReadBrowserRequests(row, requests, ownPin);string email=Text(row,"email",254);if(!string.Equals(email,grant.Email,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Account identity changed.");
			// CanEditOwnNickname depends only on the key being present, so it is true even when
			// the nickname is null or was rejected.
			return new NativeAccountSnapshot{Email=email,Devices=result.ToArray(),Requests=requests.ToArray(),Unattended=ReadUnattendedSnapshot(row),OwnNickname=ReadOptionalNickname(row,"ownNickname"),CanEditOwnNickname=row.ContainsKey("ownNickname")};
		}
		/// <summary>
		/// The "custom" profile sends no profile field.
		/// </summary>
		public string Request(NativeAccountGrant grant,string peer){ return Request(grant,peer,"custom"); }
		public void SaveAccessProfile(NativeAccountGrant grant,string peer,string profile)
		{
			DeviceAccessProfile.Validate(profile);
			Dictionary<string,object> row=Call(grant,"save-access-profile",new{peer=Identity.NormalizePin(peer),profile=profile});
			// The server must confirm the save, echo the same profile and report remote access as
			// not granted; Boolean throws if either flag is missing.
			if(!Boolean(row,"saved")||Text(row,"profile",32)!=profile||Boolean(row,"remoteAccessGranted"))throw new InvalidDataException("Device profile was not saved.");
		}
		public string SaveDeviceNickname(NativeAccountGrant grant,string pin,string value)
		{
			// The value is normalized before sending, and the echoed nickname is compared with
			// that normalized form.
			string nickname=DeviceNickname.Normalize(value);
			Dictionary<string,object> row=Call(grant,"save-device-nickname",new{fingerprint=Identity.NormalizePin(pin),nickname=nickname});
			if(!Boolean(row,"saved")||Boolean(row,"remoteAccessGranted")||!row.ContainsKey("nickname")||ReadNickname(row,"nickname")!=nickname)throw new InvalidDataException("Device nickname was not saved.");
			return nickname;
		}
		public string Request(NativeAccountGrant grant,string peer,string profile)
		{
			DeviceAccessProfile.ValidateRequest(profile);
			// Requesting a session with this device itself is refused before any network call.
			peer=Identity.NormalizePin(peer);if(peer==ownPin)throw new ArgumentException("Select another account device.");
			// Each call sends a fresh 32-character request id, and the profile field is omitted
			// for "custom".
			Dictionary<string,object> row=profile=="custom"?Call(grant,"request",new{peer=peer,requestId=Guid.NewGuid().ToString("N")}):Call(grant,"request",new{peer=peer,requestId=Guid.NewGuid().ToString("N"),profile=profile});
			return Hex(row,"id",64);
		}
		/// <summary>
		/// Obtains the relay endpoint and key that let this device host the session for a pending
		/// request.
		/// </summary>
		public NativeHostTransport Host(NativeAccountGrant grant,NativeSessionRequest pending)
		{
			if(pending.Host!=ownPin)throw new InvalidDataException("Host identity mismatch.");
			Dictionary<string,object> row=Call(grant,"room",new{id=pending.Id});
			string endpoint=Text(row,"endpoint",256);Uri uri=new Uri(endpoint);
			// Only a wss URL on the fixed gateway host and port 443 is accepted, with a path of
			// /oracle/r/ followed by 32 lowercase hex characters and no query, fragment or user
			// info.
			if(uri.Scheme!="wss"||uri.Host!="gateway.remote-desk.example"||uri.Port!=443||!Regex.IsMatch(uri.AbsolutePath,"\\A/oracle/r/[a-f0-9]{32}\\z")||!string.IsNullOrEmpty(uri.Query)||!string.IsNullOrEmpty(uri.Fragment)||!string.IsNullOrEmpty(uri.UserInfo))throw new InvalidDataException("Invalid account relay endpoint.");
			if(Pin(row,"peer")!=pending.Controller)throw new InvalidDataException("Controller identity changed.");
			// The invitation must expire within the next five minutes.
			long expiresAt=Time(row,"expiresAt");if(expiresAt<=Now||expiresAt>Now+300000)throw new InvalidDataException("Session invitation expired.");
			// The session expiry is read only for invited profiles and must fall within ten
			// minutes; for other profiles it stays 0.
			long sessionExpiresAt=DeviceAccessProfile.IsInvited(pending.Profile)?Time(row,"sessionExpiresAt"):0;if(sessionExpiresAt!=0&&(sessionExpiresAt<=Now||sessionExpiresAt>Now+600000))throw new InvalidDataException("Invalid invitation session lifetime.");
			// The returned peer is the controller from the local request, which was already
			// matched against the server's peer.
			return new NativeHostTransport{SessionExpiresAt=sessionExpiresAt,Endpoint=endpoint,Key=Hex(row,"key",64),Peer=pending.Controller,PeerName=Text(row,"peerName",64),Authorization=ReadAuthorization(row,pending)};
		}
		public SessionInvitation Join(NativeAccountGrant grant,NativeSessionRequest pending)
		{
			if(pending.Controller!=ownPin)throw new InvalidDataException("Controller identity mismatch.");
			Dictionary<string,object> row=Call(grant,"join",new{id=pending.Id});
			// The pending request is updated with its authorization before the invitation is
			// parsed, so it keeps the value even if the parse or host check throws.
			pending.Authorization=ReadAuthorization(row,pending);
			SessionInvitation invitation=SessionInvitation.Parse(Text(row,"invitation",4096),ownPin,DateTime.UtcNow);
			if(invitation.HostPin!=pending.Host)throw new InvalidDataException("Host identity changed.");
			return invitation;
		}
		/// <summary>
		/// Ids that are not 64 lowercase hex characters are ignored without a call.
		/// </summary>
		public void Cancel(NativeAccountGrant grant,string id){if(!IsHex(id,64))return;Call(grant,"cancel",new{id=id});}
		/// <summary>
		/// Only four viewer actions are allowed and each is prefixed with "viewer-"; the raw
		/// execute response is returned for the caller to check.
		/// </summary>
		public Dictionary<string,object> Viewer(NativeAccountGrant grant,string action,Dictionary<string,object> payload){if(Array.IndexOf(new string[]{"configuration","request","read","stop"},action)<0)throw new InvalidDataException("Unsupported viewer action.");return Call(grant,"viewer-"+action,payload);}
		/// <summary>
		/// An empty dictionary serializes to {}, which the challenge echo must also reproduce.
		/// </summary>
		public void Unlink(NativeAccountGrant grant) { Call(grant, "unlink", new Dictionary<string, object>()); }
		/// <summary>
		/// Unlike Text, this allows empty and multi-line strings and rejects only NUL and excess
		/// length.
		/// </summary>
		private static string BrowserText(Dictionary<string, object> row, string key, int max) { object value; if (!row.TryGetValue(key, out value) || !(value is string) || ((string)value).Length > max || ((string)value).IndexOf('\0') >= 0) throw new InvalidDataException("Invalid browser response."); return (string)value; }
		/// <summary>
		/// Validates a browser's connection offer for a request hosted here and checks that the
		/// browser's key signed it.
		/// </summary>
		public NativeBrowserOffer BrowserHost(NativeAccountGrant grant,string id)
		{
			Dictionary<string,object> row=Call(grant,"browser-host",new{id=id});
			string spki=Text(row,"spki",900),controller=Pin(row,"controller"),offer=BrowserText(row,"offer",12000),requestId=Hex(row,"requestId",64);long expiresAt=Time(row,"expiresAt");
			// The binding must name this id and this device, expire within ten minutes, have voice
			// and microphone set to explicit false and use a 30000 ms lease.
			if(Hex(row,"id",64)!=id||Pin(row,"host")!=ownPin||expiresAt<=Now||expiresAt>Now+600000||!(row["voice"] is bool)||(bool)row["voice"]||!(row["microphone"] is bool)||(bool)row["microphone"]||Time(row,"leaseMilliseconds")!=30000)throw new InvalidDataException("Invalid browser session binding.");
			byte[] key=Convert.FromBase64String(spki);byte[] prefix=new byte[]{0x30,0x82,1,0xa2,0x30,13,6,9,42,134,72,134,0xf7,13,1,1,1,5,0,3,0x82,1,0x8f,0,0x30,0x82,1,0x8a,2,0x82,1,0x81,0},suffix=new byte[]{2,3,1,0,1};
			// The decoded key must be exactly 422 bytes, begin and end with the fixed byte
			// sequences, and have a high first modulus byte at index 33.
			if(key.Length!=422||!key.Take(prefix.Length).SequenceEqual(prefix)||!key.Skip(417).SequenceEqual(suffix)||key[33]<0x80)throw new InvalidDataException("Invalid browser public key.");
			// The controller pin is the uppercase hex SHA-256 of the key bytes, while the offer
			// hash is lowercase hex of the offer's UTF-8 bytes; each is compared in the same case
			// its source uses.
			string pin;string hash;using(SHA256 sha=SHA256.Create()){pin=BitConverter.ToString(sha.ComputeHash(key)).Replace("-","");hash=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(offer))).Replace("-","").ToLowerInvariant();}
			if(pin!=controller||hash!=Hex(row,"offerHash",64))throw new InvalidDataException("Browser identity changed.");
			// The transcript is rebuilt locally, so the signature covers the values as this device
			// read them, not text supplied by the server.
			string transcript=Json().Serialize(new object[]{"Ralbenex Oracle browser offer v1",requestId,ownPin,spki,offer,true});
			// The 384 modulus bytes start at offset 33 and run up to the suffix at 417; the
			// exponent is the suffix's last three bytes.
			byte[] modulus=new byte[384];Array.Copy(key,33,modulus,0,384);using(RSACng peerKey=new RSACng()){peerKey.ImportParameters(new RSAParameters{Modulus=modulus,Exponent=new byte[]{1,0,1}});if(!peerKey.VerifyData(Encoding.UTF8.GetBytes(transcript),Convert.FromBase64String(Text(row,"offerSignature",512)),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))throw new InvalidDataException("Browser offer signature failed.");}
			// Exactly one relay server is allowed, with one to four turn or turns URLs on the
			// fixed host, port 443 or 3478 and an optional tcp or udp transport. Username and
			// credential are only checked for shape; the list is passed on as received.
			IList ice=row["iceServers"] as IList;if(ice==null||ice.Count!=1)throw new InvalidDataException("Missing browser relay.");Dictionary<string,object> server=Object(ice[0]);IList urls=server["urls"] as IList;if(urls==null||urls.Count<1||urls.Count>4)throw new InvalidDataException("Invalid browser relay.");foreach(object candidate in urls){string url=candidate as string;if(url==null||!Regex.IsMatch(url,"\\Aturns?:turn\\.remote-desk\\.example:(443|3478)(\\?transport=(tcp|udp))?\\z"))throw new InvalidDataException("Untrusted browser relay.");}Text(server,"username",100);Text(server,"credential",100);
			// An invitation profile is optional, but if present it must be an invited profile.
			string invitation=null;object invitationValue;if(row.TryGetValue("invitationProfile",out invitationValue)&&invitationValue!=null){invitation=invitationValue as string;if(!DeviceAccessProfile.IsInvited(invitation))throw new InvalidDataException("Invalid invitation permissions.");}
			return new NativeBrowserOffer{InvitationProfile=invitation,Id=id,Host=ownPin,Controller=controller,Offer=offer,OfferHash=hash,ExpiresAt=expiresAt,IceServers=ice};
		}
		public void BrowserAnswer(NativeAccountGrant grant,NativeBrowserOffer offer,string answer)
		{
			// A null or oversized answer is rejected locally; an empty one is allowed.
			if(answer==null||answer.Length>12000)throw new InvalidDataException("Invalid browser answer.");
			// The signed answer transcript repeats the offer's id, controller, hash and expiry so
			// it cannot be replayed against another offer.
			string transcript=Json().Serialize(new object[]{"Ralbenex Oracle browser answer v1",offer.Id,ownPin,offer.Controller,offer.OfferHash,answer,offer.ExpiresAt});
			Call(grant,"browser-answer",new{id=offer.Id,answer=answer,signature=Sign(transcript)});
		}
		/// <summary>
		/// Invalid ids are ignored, like in Cancel.
		/// </summary>
		public void BrowserStop(NativeAccountGrant grant,string id){if(IsHex(id,64))Call(grant,"browser-stop",new{id=id});}
		/// <summary>
		/// Browser requests are optional, at most five, must have this device as host and be
		/// requested or answered; they get Mode "browser" and no profile.
		/// </summary>
		private static void ReadBrowserRequests(Dictionary<string, object> row, List<NativeSessionRequest> pairs, string ownPin) { object value; if (!row.TryGetValue("browserRequests", out value)) return; IList rows = value as IList; if (rows == null || rows.Count > 5) throw new InvalidDataException("Too many browser requests."); foreach (object item in rows) { Dictionary<string, object> inner = Object(item); NativeSessionRequest request = new NativeSessionRequest { Id = Hex(inner, "id", 64), Host = Pin(inner, "host"), Controller = Pin(inner, "controller"), State = Text(inner, "state", 16), ExpiresAt = Time(inner, "expiresAt"), Mode = "browser" }; if (request.Host != ownPin || Array.IndexOf(new string[] { "requested", "answered" }, request.State) < 0) throw new InvalidDataException("Invalid browser request."); pairs.Add(request); } }
		/// <summary>
		/// Requires the key to be present and hold a real JSON boolean, whatever field it is used
		/// for.
		/// </summary>
		private static bool Boolean(Dictionary<string,object> row,string key){object value;if(!row.TryGetValue(key,out value)||!(value is bool))throw new InvalidDataException("Invalid unattended permission.");return (bool)value;}
		/// <summary>
		/// A missing key counts as false, but a present non-boolean still throws.
		/// </summary>
		private static bool OptionalBoolean(Dictionary<string,object> row,string key){return row.ContainsKey(key) && Boolean(row,key);}
		/// <summary>
		/// One to sixteen screen strings are required; their content is not checked here.
		/// </summary>
		private static string[] Screens(Dictionary<string,object> row){IList values=row["screens"] as IList;if(values==null||values.Count<1||values.Count>16)throw new InvalidDataException("Invalid unattended screens.");List<string> result=new List<string>();foreach(object value in values){string text=value as string;if(text==null)throw new InvalidDataException("Invalid unattended screen.");result.Add(text);}return result.ToArray();}
		/// <summary>
		/// Voice, microphone and automatic file flags must be present and false. A revision too
		/// large for int throws OverflowException from the checked cast instead of
		/// InvalidDataException.
		/// </summary>
		private static NativeUnattendedPolicy ReadPolicy(object value)
		{Dictionary<string,object> row=Object(value);if(Boolean(row,"voice")||Boolean(row,"microphone")||Boolean(row,"automaticFiles"))throw new InvalidDataException("Unexpected unattended audio/file permission.");NativeUnattendedPolicy policy=new NativeUnattendedPolicy{Id=Hex(row,"id",64),OwnerUid=Text(row,"ownerUid",128),Host=Pin(row,"host"),Controller=Pin(row,"controller"),HostName=Text(row,"hostName",64),ControllerName=Text(row,"controllerName",64),Revision=checked((int)Time(row,"revision")),Screens=Screens(row),Layout=Hex(row,"layout",64),AllowControl=Boolean(row,"allowControl"),AllowClipboard=OptionalBoolean(row,"allowClipboard"),AllowFiles=OptionalBoolean(row,"allowFiles"),AutomaticConnections=OptionalBoolean(row,"automaticConnections"),ExpiresAt=Time(row,"expiresAt"),Enabled=Boolean(row,"enabled")};policy.Validate();return policy;}
		/// <summary>
		/// Returns null when the sync carries no unattended section.
		/// </summary>
		private static NativeUnattendedSnapshot ReadUnattendedSnapshot(Dictionary<string,object> row)
		{object value;if(!row.TryGetValue("unattended",out value))return null;Dictionary<string,object> envelope=Object(value);
			// Policies and enrollments are each capped at 20.
			IList policyRows=envelope["policies"] as IList,enrollmentRows=envelope["enrollments"] as IList;if(policyRows==null||policyRows.Count>20||enrollmentRows==null||enrollmentRows.Count>20)throw new InvalidDataException("Invalid unattended account snapshot.");
			List<NativeUnattendedPolicy> policies=new List<NativeUnattendedPolicy>();foreach(object item in policyRows)policies.Add(ReadPolicy(item));
			// Enrollments may only be pending or approved.
			var enrollments=new List<NativeUnattendedEnrollment>();foreach(object item in enrollmentRows){Dictionary<string,object> enrollment=Object(item);string state=Text(enrollment,"state",16);if(state!="pending"&&state!="approved")throw new InvalidDataException("Invalid unattended enrollment state.");enrollments.Add(new NativeUnattendedEnrollment{Id=Hex(enrollment,"id",64),State=state,Revision=checked((int)Time(enrollment,"revision")),ExpiresAt=Time(enrollment,"expiresAt")});}
			return new NativeUnattendedSnapshot{Policies=policies.ToArray(),Enrollments=enrollments.ToArray(),GrantExpiresAt=Time(envelope,"grantExpiresAt")};
		}
		/// <summary>
		/// A missing profile counts as "custom" and a missing mode as "attended"; a non-string mode
		/// becomes null and is rejected.
		/// </summary>
		private static void ReadRequestMode(Dictionary<string,object> row,NativeSessionRequest request)
		{request.Profile=DeviceAccessProfile.ValidateRequest(row.ContainsKey("profile")?Text(row,"profile",32):"custom");object mode;request.Mode=row.TryGetValue("mode",out mode)?mode as string:"attended";if(request.Mode!="attended"&&request.Mode!="unattended")throw new InvalidDataException("Unknown account session mode.");
			// Unattended requests must also name the policy, its revision and the requested
			// permissions, which ReadAuthorization later compares.
			if(request.Mode=="unattended"){request.PolicyId=Hex(row,"policyId",64);request.PolicyRevision=checked((int)Time(row,"policyRevision"));request.WantControl=Boolean(row,"wantControl");request.WantClipboard=OptionalBoolean(row,"wantClipboard");request.WantFiles=OptionalBoolean(row,"wantFiles");}
		}
		/// <summary>
		/// Returns null for attended sessions; a missing request mode counts as attended on both
		/// sides. The required files flag must agree with the optional allowFiles flag.
		/// </summary>
		private static NativeUnattendedAuthorization ReadAuthorization(Dictionary<string,object> row,NativeSessionRequest request)
		{object mode;string accountMode=row.TryGetValue("mode",out mode)?mode as string:"attended";if(accountMode!=(request.Mode??"attended"))throw new InvalidDataException("Account session mode changed.");if(accountMode=="attended")return null;Dictionary<string,object> value=Object(row["authorization"]);if(Boolean(value,"voice")||Boolean(value,"microphone")||Boolean(value,"files")!=OptionalBoolean(value,"allowFiles"))throw new InvalidDataException("Unexpected unattended permission.");
			NativeUnattendedAuthorization result=new NativeUnattendedAuthorization{PolicyId=Hex(value,"policyId",64),OwnerUid=Text(value,"ownerUid",128),Host=Pin(value,"host"),Controller=Pin(value,"controller"),Revision=checked((int)Time(value,"revision")),Screens=Screens(value),Layout=Hex(value,"layout",64),AllowControl=Boolean(value,"allowControl"),AllowClipboard=OptionalBoolean(value,"allowClipboard"),AllowFiles=OptionalBoolean(value,"allowFiles"),PolicyExpiresAt=Time(value,"policyExpiresAt"),AuthorizationId=Hex(value,"authorizationId",64),AuthenticatedAt=Time(value,"authenticatedAt"),SessionExpiresAt=Time(value,"sessionExpiresAt")};
			// Every party, policy and permission in the authorization must equal what the request
			// asked for, so the server cannot widen a session's rights.
			if(result.Host!=request.Host||result.Controller!=request.Controller||result.PolicyId!=request.PolicyId||result.Revision!=request.PolicyRevision||result.AllowControl!=request.WantControl||result.AllowClipboard!=request.WantClipboard||result.AllowFiles!=request.WantFiles)throw new InvalidDataException("Unattended session authority changed.");
			return result;
		}
		/// <summary>
		/// Starts an unattended enrollment with a random nonce that only this device keeps; the
		/// nonce is needed later to activate or resume the policy.
		/// </summary>
		public NativeUnattendedLocal EnrollUnattended(NativeAccountGrant grant,string peer,string[] screens,string layout,bool allowControl,int minutes,bool allowClipboard=false,bool allowFiles=false,bool automaticConnections=false)
		{byte[] nonceValue=new byte[32];using(RandomNumberGenerator random=RandomNumberGenerator.Create())random.GetBytes(nonceValue);string nonce=BitConverter.ToString(nonceValue).Replace("-","").ToLowerInvariant();Array.Clear(nonceValue,0,nonceValue.Length);
			Dictionary<string,object> row=Call(grant,"unattendedEnroll",new{peer=Identity.NormalizePin(peer),screens=screens,layout=layout,allowControl=allowControl,allowClipboard=allowClipboard,allowFiles=allowFiles,automaticConnections=automaticConnections,durationMinutes=minutes,nonce=nonce});
			// The response's policyId and policyExpiresAt are copied under the names ReadPolicy
			// expects, while the enrollment's own id and expiresAt stay in the original row. Every
			// scope field must match the request, screens are compared joined by NUL, and the
			// policy must not be enabled yet.
			Dictionary<string,object> policyRow=new Dictionary<string,object>(row);policyRow["id"]=row["policyId"];policyRow["expiresAt"]=row["policyExpiresAt"];NativeUnattendedPolicy policy=ReadPolicy(policyRow);if(policy.Host!=ownPin||policy.Controller!=peer||policy.Layout!=layout||policy.AllowControl!=allowControl||policy.AllowClipboard!=allowClipboard||policy.AllowFiles!=allowFiles||policy.AutomaticConnections!=automaticConnections||string.Join("\0",policy.Screens)!=string.Join("\0",screens)||policy.Enabled)throw new InvalidDataException("Enrollment scope changed.");
			// The local record starts paused and not activated, and the owner's approval window
			// must end within 305 seconds.
			NativeUnattendedLocal local=new NativeUnattendedLocal{Version=1,Policy=policy,EnrollmentId=Hex(row,"id",64),EnrollmentExpiresAt=Time(row,"expiresAt"),Nonce=nonce,Activated=false,Paused=true,AllowActivation=true};local.Validate(ownPin);if(local.EnrollmentExpiresAt<=Now||local.EnrollmentExpiresAt>Now+305000)throw new InvalidDataException("Invalid owner approval lifetime.");return local;
		}
		/// <summary>
		/// The review address is derived from the enrollment id.
		/// </summary>
		public string UnattendedReviewUrl(NativeUnattendedLocal value){value.Validate(ownPin);return "https://account.remote-desk.example/?page=devices#unattended="+value.EnrollmentId;}
		/// <summary>
		/// Activation proves possession of the nonce and requires the returned policy to match the
		/// local scope and be enabled. The new grant expiry may not be earlier than the current one
		/// or more than 31 days ahead, and it is written into the grant, which the caller must
		/// keep.
		/// </summary>
		public NativeUnattendedPolicy ActivateUnattended(NativeAccountGrant grant,NativeUnattendedLocal value)
		{value.Validate(ownPin);Dictionary<string,object> row=Call(grant,"unattendedActivate",new{id=value.EnrollmentId,nonce=value.Nonce});NativeUnattendedPolicy remote=ReadPolicy(row["policy"]);if(!value.Policy.SameScope(remote)||!remote.Enabled)throw new InvalidDataException("Local unattended policy changed.");long remoteGrant=Time(row,"grantExpiresAt");if(remoteGrant<grant.ExpiresAt||remoteGrant>Now+2678400000L)throw new InvalidDataException("Invalid host account lifetime.");grant.ExpiresAt=remoteGrant;return remote;}
		/// <summary>
		/// Only Pause, Resume and Revoke map to actions, and only Resume sends the nonce. The
		/// result is checked for scope only, not for its enabled state.
		/// </summary>
		public NativeUnattendedPolicy ChangeUnattended(NativeAccountGrant grant,NativeUnattendedLocal value,string operation)
		{value.Validate(ownPin);if(operation!="Pause"&&operation!="Resume"&&operation!="Revoke")throw new InvalidDataException("Unsupported host operation.");Dictionary<string,object> body=new Dictionary<string,object>{{"id",value.Policy.Id}};if(operation=="Resume")body["nonce"]=value.Nonce;Dictionary<string,object> row=Call(grant,"unattended"+operation,body);NativeUnattendedPolicy remote=ReadPolicy(row["policy"]);if(!value.Policy.SameScope(remote))throw new InvalidDataException("Unattended policy changed.");return remote;}
		/// <summary>
		/// Requests control only, without clipboard or files, and returns just the request id.
		/// </summary>
		public string RequestUnattended(NativeAccountGrant grant,string peer,bool control){return RequestUnattendedAccess(grant,peer,control,false,false).Id;}
		/// <summary>
		/// Verification counts as required unless the server sends an explicit false. When
		/// required, the address must equal the one built from the id. When not required, the key
		/// must be present with a null value.
		/// </summary>
		public UnattendedConnection RequestUnattendedAccess(NativeAccountGrant grant,string peer,bool control,bool clipboard,bool files)
		{Dictionary<string,object> row=Call(grant,"unattendedConnect",new{peer=Identity.NormalizePin(peer),requestId=Guid.NewGuid().ToString("N"),wantControl=control,wantClipboard=clipboard,wantFiles=files});string id=Hex(row,"id",64);bool required=!row.ContainsKey("verificationRequired")||Boolean(row,"verificationRequired");if((required&&Text(row,"verificationUrl",256)!="https://account.remote-desk.example/?page=devices#access="+id)||(!required&&row["verificationUrl"]!=null))throw new InvalidDataException("Invalid verification address.");return new UnattendedConnection{Id=id,VerificationRequired=required};}
		/// <summary>
		/// Result of an unattended request: the request id and whether the user must still confirm
		/// it in the account site.
		/// </summary>
		public sealed class UnattendedConnection{public string Id;public bool VerificationRequired;}
	}
}
