/*
 * Creates, stores and checks the RSA certificates that devices use to prove themselves to each
 * other over TLS. A device identity is a self-signed 3072-bit certificate, kept per user in a file
 * encrypted with the Windows data protection API. Peers are trusted by comparing the SHA-256
 * fingerprint of their certificate with a pin exchanged beforehand, not by a certificate chain.
 * OpenTls joins the parts: it normalizes the pin, runs a TLS 1.2 handshake with certificates on
 * both sides, and lets AcceptPeer judge the peer.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Ralbenex.Oracle.Transport {
 public static class Identity {
  public static X509Certificate2 Create() {
   // Key size must stay at 3072 or above, or RequireStrongIdentity and every peer's AcceptPeer
   // will reject the result.
   using(RSA rsa=new RSACng(3072)) {
    var req=new CertificateRequest("CN=Ralbenex Oracle device",rsa,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1);
    req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false,false,0,true));
    req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature|X509KeyUsageFlags.KeyEncipherment,true));
    var purposes=new OidCollection();
    purposes.Add(new Oid("1.3.6.1.5.5.7.3.1"));
    purposes.Add(new Oid("1.3.6.1.5.5.7.3.2"));
    req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(purposes,true));
    // Validity starts five minutes in the past so a peer whose clock runs slightly behind still
    // sees it as current, and it ends after 90 days.
    using(var selfSigned=req.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5),DateTimeOffset.UtcNow.AddDays(90))) {
     byte[] pfx=selfSigned.Export(X509ContentType.Pfx,"");
     try {
      // The returned certificate is a separate object loaded from the exported bytes, so it
      // outlives the disposed selfSigned and rsa; the byte buffer is wiped in the finally either
      // way.
      var certificate=new X509Certificate2(pfx,(string)null,X509KeyStorageFlags.UserKeySet|X509KeyStorageFlags.Exportable);
      try { RequireStrongIdentity(certificate); return certificate; } catch { certificate.Dispose(); throw; }
     } finally { Array.Clear(pfx,0,pfx.Length); }
    }
   }
  }
  public static X509Certificate2 LoadOrCreate(string directory) {
   Directory.CreateDirectory(directory);
   var file=Path.Combine(directory,"device-identity.dpapi");
   byte[] pfx;
   // An existing file can only be decrypted under the same Windows user; for any other account
   // Unprotect throws.
   if(File.Exists(file)) pfx=ProtectedData.Unprotect(File.ReadAllBytes(file),null,DataProtectionScope.CurrentUser);
   else {
    using(var fresh=Create()) pfx=fresh.Export(X509ContentType.Pfx,"");
    // CreateNew fails if the file appeared after the Exists check, so an identity written
    // concurrently is never overwritten; the plaintext is cleared before the error propagates.
    try { using(var stream=new FileStream(file,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { byte[] protectedBytes=ProtectedData.Protect(pfx,null,DataProtectionScope.CurrentUser); stream.Write(protectedBytes,0,protectedBytes.Length); } }
    catch { Array.Clear(pfx,0,pfx.Length); throw; }
   }
   try {
    // Unlike Create's result, this certificate is loaded without Exportable. A stored identity
    // with a small key throws here instead of being replaced, and its file is left as it is.
    var certificate=new X509Certificate2(pfx,(string)null,X509KeyStorageFlags.UserKeySet);
    try { RequireStrongIdentity(certificate); return certificate; } catch { certificate.Dispose(); throw; }
   } finally { Array.Clear(pfx,0,pfx.Length); }
  }
  public static string Fingerprint(X509Certificate certificate) {
   // Gives uppercase hex without separators, 64 characters, the same form NormalizePin produces,
   // so the two compare character by character.
   using(var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(certificate.GetRawCertData())).Replace("-","");
  }
  static void RequireStrongIdentity(X509Certificate2 certificate) {
   using(RSA rsa=certificate.GetRSAPublicKey()) if(rsa==null||rsa.KeySize<3072) throw new CryptographicException("This legacy device identity has an undersized key. Enroll a new 3072-bit identity; preserve the old encrypted profile for recovery.");
  }
  public static string NormalizePin(string pin) {
   if(pin==null) throw new ArgumentException("A verified peer fingerprint is required.");
   // Example: "ab:cd-ef 01..." becomes "ABCDEF01..."; Trim then removes only other whitespace at
   // the ends.
   pin=pin.Replace(" ","").Replace(":","").Replace("-","").Trim().ToUpperInvariant();
   if(pin.Length!=64) throw new ArgumentException("Peer SHA-256 fingerprint must have 64 hexadecimal characters.");
   foreach(char c in pin) if(!((c>='0'&&c<='9')||(c>='A'&&c<='F'))) throw new ArgumentException("Invalid fingerprint.");
   return pin;
  }
  public static bool AcceptPeer(X509Certificate certificate,string expected) {
   if(certificate==null) return false;
   try{
    using(var certificate2=new X509Certificate2(certificate)) {
     // The peer must present an RSA key of at least 3072 bits and the current UTC time must fall
     // inside its validity window before the pin is compared.
     using(RSA rsa=certificate2.GetRSAPublicKey()) if(rsa==null||rsa.KeySize<3072) return false;
     if(DateTime.UtcNow<certificate2.NotBefore.ToUniversalTime()||DateTime.UtcNow>=certificate2.NotAfter.ToUniversalTime()) return false;
     string actual=Fingerprint(certificate2),wanted=NormalizePin(expected);int mismatch=0;
     // Both strings are 64 characters here; the XOR differences are ORed over every position, so
     // the loop always runs the full length wherever the first mismatch is.
     for(int i=0;i<64;i++) mismatch|=actual[i]^wanted[i];
     return mismatch==0;
    }
   }catch(CryptographicException){return false;}
  }
  public static SslStream OpenTls(Stream stream,X509Certificate2 local,string peerPin,bool server) {
   string pin=NormalizePin(peerPin);
   // The pin is normalized before the handshake, so a malformed pin throws ArgumentException
   // without touching the stream. The callback ignores the errors argument, so acceptance rests
   // only on AcceptPeer.
   var ssl=new SslStream(stream,false,(sender,cert,chain,errors)=>AcceptPeer(cert,pin));
   ssl.ReadTimeout=15000;ssl.WriteTimeout=5000;
   // Because leaveInnerStreamOpen is false, disposing ssl on failure also closes the underlying
   // stream.
   try {
    // The server demands a client certificate; both sides allow only TLS 1.2 and skip revocation
    // checks.
    if(server) ssl.AuthenticateAsServer(local,true,SslProtocols.Tls12,false);
    else ssl.AuthenticateAsClient("Ralbenex Oracle device",new X509CertificateCollection{local},SslProtocols.Tls12,false);
    // A finished handshake is not enough: the session must also be encrypted, signed, mutually
    // authenticated and use at least 128-bit cipher strength.
    if(!ssl.IsEncrypted||!ssl.IsSigned||!ssl.IsMutuallyAuthenticated||ssl.CipherStrength<128) throw new AuthenticationException("Mutually authenticated encryption required.");
    return ssl;
   } catch { ssl.Dispose(); throw; }
  }
 }
}
