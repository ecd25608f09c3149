using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;
using Ralbenex.Oracle.Transport;
using Xunit;

namespace Ralbenex.Oracle.Tests
{
    public sealed class AccountLinkTests
    {
        /// <summary>
        /// What the account server does on approval: the 32-byte grant, RSA-OAEP with SHA-256 to the
        /// device key. Mono's own provider refuses that padding, so there Mono.Security encodes it.
        /// </summary>
        private static byte[] Seal(X509Certificate2 device, byte[] grant)
        {
            using (RSA key = device.GetRSAPublicKey())
            {
                Type mono = Type.GetType("Mono.Security.Cryptography.PKCS1, Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
                if (mono == null) return key.Encrypt(grant, RSAEncryptionPadding.OaepSHA256);
                using (var sha = SHA256.Create()) using (var random = RandomNumberGenerator.Create())
                    return (byte[])mono.GetMethod("Encrypt_OAEP").Invoke(null, new object[] { key, sha, random, grant });
            }
        }

        [Fact]
        public void PollLinkSignsTheChallengeAndOpensTheGrantSealedToThisDevice()
        {
            var device = TestIdentities.Host;
            string pin = Identity.Fingerprint(device), transcript = "[\"Ralbenex Oracle native account link v1\",\"" + new string('d', 64) + "\"]";
            byte[] grant = new byte[32];
            for (int i = 0; i < grant.Length; i++) grant[i] = (byte)(i * 7 + 1);
            var client = new NativeAccountClient(device, (path, payload) =>
            {
                var sent = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(new JavaScriptSerializer().Serialize(payload));
                Assert.Equal("/v1/native/link/poll", path);
                Assert.Equal(new string('d', 64), sent["id"]);
                using (RSA key = device.GetRSAPublicKey())
                    Assert.True(key.VerifyData(Encoding.UTF8.GetBytes(transcript), Convert.FromBase64String((string)sent["signature"]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                return new Dictionary<string, object> { { "state", "linked" }, { "deviceId", pin }, { "encryptedGrant", Convert.ToBase64String(Seal(device, grant)) },
                    { "email", "owner@example.com" }, { "expiresAt", NativeAccountClient.Now + 3600000 } };
            });

            var linked = client.PollLink(new NativeLinkRequest { Id = new string('d', 64), Transcript = transcript, ExpiresAt = NativeAccountClient.Now + 60000 });

            Assert.Equal(BitConverter.ToString(grant).Replace("-", "").ToLowerInvariant(), linked.Grant);
            Assert.Equal(pin, linked.Fingerprint);
            Assert.Equal("owner@example.com", linked.Email);
        }
    }
}
