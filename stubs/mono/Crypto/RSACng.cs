// Stand-in for System.Security.Cryptography.RSACng, which Mono 6.8 does not implement (every member
// throws NotImplementedException). Compiled into the assembly only off Windows; it shadows the
// framework name there and hands every operation on to RSACryptoServiceProvider, except OAEP with
// SHA-256, which Mono's provider refuses and which goes through Mono.Security's PKCS1 here.
namespace System.Security.Cryptography {
	internal sealed class RSACng : RSA {
		internal readonly RSACryptoServiceProvider Inner;

		public RSACng() : this(2048) { }
		public RSACng(int keySize) : this(new RSACryptoServiceProvider(keySize)) { }
		internal RSACng(RSACryptoServiceProvider inner) { Inner = inner; LegalKeySizesValue = inner.LegalKeySizes; KeySizeValue = inner.KeySize; }

		public override int KeySize { get { return Inner.KeySize; } set { Inner.KeySize = value; } }
		public override RSAParameters ExportParameters(bool includePrivateParameters) { return Inner.ExportParameters(includePrivateParameters); }
		public override void ImportParameters(RSAParameters parameters) { Inner.ImportParameters(parameters); }
		public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) { return Inner.SignHash(hash, hashAlgorithm, padding); }
		public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) { return Inner.VerifyHash(hash, signature, hashAlgorithm, padding); }
		public override byte[] Decrypt(byte[] data, RSAEncryptionPadding padding) {
			if (padding != RSAEncryptionPadding.OaepSHA256) return Inner.Decrypt(data, padding);
			using (var hash = SHA256.Create()) {
				byte[] plain = data == null || data.Length != (Inner.KeySize + 7) / 8 ? null : Mono.Security.Cryptography.PKCS1.Decrypt_OAEP(Inner, hash, data);
				if (plain == null) throw new CryptographicException("Decryption failed.");
				return plain;
			}
		}
		protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm) {
			using (var hash = HashAlgorithm.Create(hashAlgorithm.Name)) return hash.ComputeHash(data, offset, count);
		}
		protected override byte[] HashData(IO.Stream data, HashAlgorithmName hashAlgorithm) {
			using (var hash = HashAlgorithm.Create(hashAlgorithm.Name)) return hash.ComputeHash(data);
		}
		protected override void Dispose(bool disposing) { if (disposing) Inner.Dispose(); base.Dispose(disposing); }
	}
}
