/*
 * Exercises the Pkcs11Native signature type against a SoftHSM2 token prepared by setup.sh. Through
 * IClassFixture, xUnit builds one Token for the test class and hands it to each test, so the setup
 * script runs once. The tests sign with the token's RSA and DSA keys and check the results with
 * BouncyCastle. They then check that a wrong PIN and a foreign certificate are refused.
 */
using GARRETRA.RemoteSign.Signatures;
using Net.Pkcs11Interop.Common;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace GARRETRA.RemoteSign.Tests
{
    /// <summary>The token's stand-in, set up once: SoftHSM2 at slot 0, its RSA and DSA certificates in the user's store.</summary>
    public class Token
    {
        public const string Pin = "4321";
        /// <summary>
        /// A fresh directory for each fixture instance, created under the system temp path.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "token-" + Guid.NewGuid().ToString("N"));

        public Token()
        {
            Pdfs.Run(AppDomain.CurrentDomain.BaseDirectory, "bash", $"setup.sh {Dir} {Pin}");
            // Process-wide environment variables point windir and the SoftHSM2 configuration at
            // the token directory, so code that reads them finds the token's files.
            Environment.SetEnvironmentVariable("windir", Dir);
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(Dir, "softhsm2.conf"));
        }

        /// <summary>
        /// Each read loads a new certificate object from the files setup.sh wrote.
        /// </summary>
        public X509Certificate2 Certificate => new X509Certificate2(Path.Combine(Dir, "token.cer"));
        public X509Certificate2 DsaCertificate => new X509Certificate2(Path.Combine(Dir, "token-dsa.cer"));
    }

    public class TokenTests : IClassFixture<Token>
    {
        private readonly Token _token;

        public TokenTests(Token token)
        {
            _token = token;
        }

        [Fact]
        public void Pkcs11Native_SignsOnTheToken_AndTheSignatureVerifies()
        {
            byte[] data = Encoding.UTF8.GetBytes("signed on the token");

            // The DSA signature must come DER encoded, as CMS and the verifier take it.
            foreach (X509Certificate2 certificate in new[] { _token.Certificate, _token.DsaCertificate })
            using (ISignature signature = SignatureFactory.Create(SignatureTypes.Pkcs11Native, certificate, Token.Pin))
            {
                // The certificate must appear in the chain that the signature object reports.
                Assert.Contains(DotNetUtilities.FromX509Certificate(certificate), signature.Chain);
                // The signature's own hash and encryption algorithm names are joined with "with"
                // into a BouncyCastle algorithm name, so each key type is checked with its
                // matching scheme.
                ISigner verifier = SignerUtilities.GetSigner(signature.GetHashAlgorithm() + "with" + signature.GetEncryptionAlgorithm());
                verifier.Init(false, DotNetUtilities.FromX509Certificate(certificate).GetPublicKey());
                verifier.BlockUpdate(data, 0, data.Length);
                Assert.True(verifier.VerifySignature(signature.Sign(data)));
            }
        }

        [Fact]
        public void Pkcs11Native_RefusesAWrongPin_AndACertificateNotOnTheToken()
        {
            Pkcs11Exception wrongPin = Assert.Throws<Pkcs11Exception>(() => SignatureFactory.Create(SignatureTypes.Pkcs11Native, _token.Certificate, "0000"));
            // The PKCS#11 return code distinguishes a wrong PIN from other failures.
            Assert.Equal(CKR.CKR_PIN_INCORRECT, wrongPin.RV);

            string dir = Path.Combine(_token.Dir, "other");
            Directory.CreateDirectory(dir);
            // A new self-signed certificate, made in a subfolder of the token directory, sits in
            // the user's store but has no key on the token, so it must be refused with
            // NotSupportedException.
            X509Certificate2 other = Pdfs.StoreCertificate(dir, "Not on the token");
            Assert.Throws<NotSupportedException>(() => SignatureFactory.Create(SignatureTypes.Pkcs11Native, other, Token.Pin));
        }
    }
}
