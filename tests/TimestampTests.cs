/*
 * Signs with a timestamp URL that points to a local timestamp server started from tsa.py with
 * python3, then checks the token attached to the signature. The server is polled until it accepts
 * connections. It is killed in a finally block whatever the outcome.
 */
using GARRETRA.RemoteSign.Signatures;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace GARRETRA.RemoteSign.Tests
{
    public class TimestampTests : WorkingDirectoryTest
    {
        [Fact]
        public void SignPdf_WithTimestampUrl_CarriesATokenForTheSignature()
        {
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificate = Pdfs.StoreCertificate(Dir, "Timestamp Signer");
            int port = SignerTests.FreePort();
            using (Process tsa = Process.Start(new ProcessStartInfo("python3", $"tsa.py {port}") { WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false }))
            {
                try
                {
                    // Up to 100 tries, 100 ms apart, so about ten seconds of waiting; after that,
                    // signing goes ahead regardless.
                    for (int wait = 0; !Listening(port) && wait < 100; wait++)
                        Thread.Sleep(100);
                    RemoteSignatureRequest request = SignerTests.Request(Pdfs.Make(1), certificate);
                    request.TimestampUrl = $"http://127.0.0.1:{port}/";

                    SignerInformation signer = SignerTests.VerifiedSigner(new Signer(request).SignPdf(), certificate);

                    // id-aa-timeStampToken, unsigned: a token of the stand-in over the hash of the signature value.
                    Asn1Encodable token = signer.UnsignedAttributes[new DerObjectIdentifier("1.2.840.113549.1.9.16.2.14")].AttrValues[0];
                    // The token is itself CMS signed data. GetCertificates with COLLECTION returns
                    // its embedded certificates, and the single one matching SignerID validates
                    // the token.
                    TimeStampToken timestamp = new TimeStampToken(new CmsSignedData(token.GetEncoded()));
                    timestamp.Validate(timestamp.GetCertificates("COLLECTION").GetMatches(timestamp.SignerID).Cast<X509Certificate>().Single());
                    // The message imprint must equal the hash of the signature value, computed
                    // with the hash algorithm the token names.
                    Assert.Equal(DigestUtilities.CalculateDigest(timestamp.TimeStampInfo.MessageImprintAlgOid, signer.GetSignature()),
                        timestamp.TimeStampInfo.GetMessageImprintDigest());
                }
                finally
                {
                    tsa.Kill();
                }
            }
        }

        private static bool Listening(int port)
        {
            try
            {
                // A successful connection means the server is listening; the client is closed at
                // once.
                using (new TcpClient("127.0.0.1", port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
