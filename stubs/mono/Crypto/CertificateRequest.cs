// Stand-in for System.Security.Cryptography.X509Certificates.CertificateRequest, which Mono 6.8
// lacks. Compiled into the assembly only off Windows; it shadows the framework name there and
// builds the certificate with Mono's own Mono.Security X509CertificateBuilder (version 3, the
// requested hash, the added extensions), then attaches the private key. Only the members
// Identity.Create calls: the RSA constructor, CertificateExtensions and CreateSelfSigned.
using System.Collections.ObjectModel;
using Mono.Security;
using Mono.Security.X509;

namespace System.Security.Cryptography.X509Certificates {
	internal sealed class CertificateRequest {
		private readonly string subject;
		private readonly RSA key;
		private readonly HashAlgorithmName hash;

		public Collection<X509Extension> CertificateExtensions { get; private set; }

		public CertificateRequest(string subjectName, RSA key, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) {
			if (subjectName == null || key == null) throw new ArgumentNullException(subjectName == null ? "subjectName" : "key");
			// X509CertificateBuilder signs with PKCS#1 v1.5 only.
			if (padding != RSASignaturePadding.Pkcs1) throw new CryptographicException("Only PKCS#1 signatures are supported here.");
			subject = subjectName; this.key = key; hash = hashAlgorithm;
			CertificateExtensions = new Collection<X509Extension>();
		}

		public X509Certificate2 CreateSelfSigned(DateTimeOffset notBefore, DateTimeOffset notAfter) {
			if (notAfter < notBefore) throw new ArgumentException("The validity period ends before it starts.");
			// The framework's RSA types are handed on as they are; the stand-in RSACng gives its
			// provider.
			RSA signer = key is RSACng ? ((RSACng)key).Inner : key;
			byte[] serial = new byte[16];
			using (var random = RandomNumberGenerator.Create()) random.GetBytes(serial);
			// Positive and without a leading zero byte, so the DER integer stays minimal.
			serial[0] = (byte)(serial[0] & 0x7F | 0x40);
			var builder = new X509CertificateBuilder(3) {
				SerialNumber = serial, IssuerName = subject, SubjectName = subject, SubjectPublicKey = signer,
				NotBefore = notBefore.UtcDateTime, NotAfter = notAfter.UtcDateTime, Hash = hash.Name,
			};
			foreach (X509Extension extension in CertificateExtensions) {
				var value = new ASN1(0x30);
				value.Add(ASN1Convert.FromOid(extension.Oid.Value));
				if (extension.Critical) value.Add(new ASN1(0x01, new byte[] { 0xFF }));
				value.Add(new ASN1(0x04, extension.RawData));
				builder.Extensions.Add(new Mono.Security.X509.X509Extension(value));
			}
			using (var certificate = new X509Certificate2(builder.Sign(signer))) return certificate.CopyWithPrivateKey(signer);
		}
	}
}
