// Stand-in for X509Certificate2.GetRSAPrivateKey (RSACertificateExtensions) as Ralbenex.Oracle.Transport calls it. Mono 6.8
// hands back an RSACryptoServiceProvider, which refuses OAEP with SHA-256 (NativeAccountClient.PollLink
// decrypts the account grant that way). Compiled into the assembly only off Windows; declared in the
// assembly's own namespace, it is found before the framework's extension and wraps the framework's
// key in the stand-in RSACng.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Ralbenex.Oracle.Transport {
	internal static class RSACertificateExtensions {
		internal static RSA GetRSAPrivateKey(this X509Certificate2 certificate) {
			RSA key = global::System.Security.Cryptography.X509Certificates.RSACertificateExtensions.GetRSAPrivateKey(certificate);
			var provider = key as RSACryptoServiceProvider;
			return provider == null ? key : new RSACng(provider);
		}
	}
}
