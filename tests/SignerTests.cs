/*
 * Signs generated PDFs through Signer with certificates from the user's store and checks the
 * results by separate means. VerifiedSigner re-verifies the CMS blob over the ByteRange with
 * BouncyCastle. The lgpl-aliased reader checks reason, location, metadata, image position,
 * attachments and embedded CRLs. Request builds the shared request that AttachmentTests and
 * TimestampTests also use. The CRL test serves a CRL from a local HttpListener on a free port: one
 * distribution point answers 404, and the other serves a CRL signed with the certificate's own
 * key.
 */
extern alias lgpl;
using GARRETRA.RemoteSign.Signatures;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;
using LP = lgpl::iTextSharp.text.pdf;

namespace GARRETRA.RemoteSign.Tests
{
    public class SignerTests : WorkingDirectoryTest
    {
        /// <summary>
        /// The CMS signature of the PDF's only signature, read through the parts' own path, checked
        /// over the signed byte ranges; returns it and the signer.
        /// </summary>
        public static SignerInformation VerifiedSigner(byte[] pdf, X509Certificate2 expected)
        {
            using (PdfReader reader = new PdfReader(pdf))
            {
                AcroFields fields = reader.AcroFields;
                string name = Assert.Single(fields.GetSignatureNames());
                // The reader's own check must name exactly the expected certificate as the signer.
                Assert.Equal(DotNetUtilities.FromX509Certificate(expected), fields.VerifySignature(name).SigningCertificate);

                byte[] contents = fields.GetSignatureDictionary(name).GetAsString(PdfName.CONTENTS).GetOriginalBytes();
                // Read from the raw file text. Group 0 is the whole match, so Skip(1) leaves four
                // numbers: offset and length of the part before Contents, then of the part after
                // it.
                int[] range = Regex.Match(Encoding.ASCII.GetString(pdf), @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)").Groups
                    .Cast<Group>().Skip(1).Select(g => int.Parse(g.Value)).ToArray();
                // Joining the two ranges gives every signed byte except the Contents hex string.
                // For example, [0 100 200 50] takes bytes 0 to 99 and 200 to 249.
                byte[] signed = pdf.Skip(range[0]).Take(range[1]).Concat(pdf.Skip(range[2]).Take(range[3])).ToArray();

                // The signature is detached, so the signed bytes are supplied as separate content.
                CmsSignedData cms = new CmsSignedData(new CmsProcessableByteArray(signed), contents);
                SignerInformation signer = cms.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
                // Verify checks the content digest and the signature with the expected public key,
                // independently of the iTextSharp check above.
                Assert.True(signer.Verify(DotNetUtilities.FromX509Certificate(expected)));
                return signer;
            }
        }

        /// <summary>
        /// The certificate travels as Base64 of its DER bytes. The metadata fields are the ones the
        /// first signing test looks for in the Info dictionary and in XMP.
        /// </summary>
        public static RemoteSignatureRequest Request(byte[] pdf, X509Certificate2 certificate) => new RemoteSignatureRequest
        {
            FileContent = pdf,
            Type = (byte)SignatureTypes.Remote,
            Certificate = Convert.ToBase64String(certificate.RawData),
            Reason = "Approved",
            Location = "Budapest",
            Author = "Anna Kovacs",
            Title = "Contract 42",
            Subject = "Lease",
            Keywords = "lease contract",
            Producer = "Signing tests",
            Creator = "Tests"
        };

        [Fact]
        public void SignPdf_SignsWithTheStoreCertificate_WithReasonLocationAndMetadata()
        {
            X509Certificate2 certificate = Pdfs.StoreCertificate(Dir, "Store Signer");

            byte[] signed = new Signer(Request(Pdfs.Make(1), certificate)).SignPdf();

            // SignatureTypes.None yields no signature object at all.
            Assert.Null(SignatureFactory.Create(SignatureTypes.None, certificate));
            VerifiedSigner(signed, certificate);
            LP.PdfReader reader = new LP.PdfReader(signed);
            LP.PdfDictionary signature = reader.AcroFields.GetSignatureDictionary(reader.AcroFields.GetSignatureNames()[0]);
            Assert.Equal("Approved", signature.GetAsString(LP.PdfName.Reason).ToUnicodeString());
            Assert.Equal("Budapest", signature.GetAsString(LP.PdfName.Location).ToUnicodeString());
            string xmp = Encoding.UTF8.GetString(reader.Metadata);
            // A request without file content is enough to read the metadata map that the signer
            // writes.
            foreach (var entry in new Signer(Request(null, certificate)).GetMetadataAsDictionary())
            {
                // StartsWith rather than Equal: the Info value only has to begin with the
                // requested text.
                Assert.StartsWith(entry.Value, reader.Info[entry.Key]);
                Assert.Contains(entry.Value, xmp);
            }
        }

        [Fact]
        public void SignPdf_PutsTheImageOnTheLastPageAtTheRightTop_AndEmbedsTheAttachments()
        {
            X509Certificate2 certificate = Pdfs.StoreCertificate(Dir, "Image Signer");
            RemoteSignatureRequest request = Request(Pdfs.Make(2), certificate);
            // A 300 by 100 bitmap has a 3:1 aspect, which is why it fits the box as 150 by 50.
            request.SignatureImage = Convert.ToBase64String(Bitmap(300, 100));
            request.SignatureImagePage = (byte)SignatureImagePageValues.Last;
            request.SignatureImageX = (byte)SignatureImageXValues.Right;
            request.SignatureImageY = (byte)SignatureImageYValues.Top;
            request.SignatureImageOffsetX = 10;
            request.SignatureImageOffsetY = 20;
            request.Attachments = AttachmentTests.Items;

            byte[] signed = new Signer(request).SignPdf();

            VerifiedSigner(signed, certificate);
            Assert.Equal(2, AttachmentTests.Attachments(signed).Count);
            LP.AcroFields fields = new LP.PdfReader(signed).AcroFields;
            // Scaled into 150 x 150 points: 150 x 50, on page 2 of 595 x 842 points, 10 from the right, 20 from the top.
            Assert.Equal(new float[] { 2, 435, 772, 585, 822 }, fields.GetFieldPositions(fields.GetSignatureNames()[0]));
        }

        [Fact]
        public void SignPdf_EmbedsTheCrlsOfTheChain_SkippingOneThatFails()
        {
            int port = FreePort();
            // The missing CRL is listed first, so the 404 answer must be passed over and the
            // second distribution point still embedded.
            X509Certificate2 certificate = Pdfs.StoreCertificate(Dir, "CRL Signer",
                $"-addext crlDistributionPoints=URI:http://127.0.0.1:{port}/missing.crl,URI:http://127.0.0.1:{port}/ca.crl");
            // key.pem is the file StoreCertificate just wrote into Dir. The certificate is
            // self-signed, so its own key signs the CRL and its subject is the issuer.
            AsymmetricKeyParameter key = (AsymmetricKeyParameter)new PemReader(File.OpenText(Path.Combine(Dir, "key.pem"))).ReadObject();
            X509V2CrlGenerator generator = new X509V2CrlGenerator();
            generator.SetIssuerDN(DotNetUtilities.FromX509Certificate(certificate).SubjectDN);
            generator.SetThisUpdate(DateTime.UtcNow);
            generator.SetNextUpdate(DateTime.UtcNow.AddDays(1));
            byte[] crl = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", key)).GetEncoded();

            byte[] signed;
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                // Background loop that answers while the listener is listening. Only the CRL path
                // gets bytes; every other path gets a 404.
                Task.Run(() =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext context = listener.GetContext();
                        if (context.Request.Url.AbsolutePath == "/ca.crl")
                            context.Response.OutputStream.Write(crl, 0, crl.Length);
                        else
                            context.Response.StatusCode = 404;
                        context.Response.Close();
                    }
                });
                // Signing happens inside the using block, so the listener is still up while Signer
                // fetches the CRLs.
                signed = new Signer(Request(Pdfs.Make(1), certificate)).SignPdf();
            }

            // The CRLs stand in the signed attribute adbe-revocationInfoArchival.
            byte[] archive = VerifiedSigner(signed, certificate).SignedAttributes[new DerObjectIdentifier("1.2.840.113583.1.1.8")].GetDerEncoded();
            // Hex strings turn a byte-sequence containment test into a plain substring check.
            Assert.Contains(BitConverter.ToString(crl), BitConverter.ToString(archive));
        }

        public static int FreePort()
        {
            // Port 0 asks the system for any free port, which is released again for the caller to
            // bind.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>A 24-bit BMP of the given size.</summary>
        private static byte[] Bitmap(int width, int height)
        {
            // 54 bytes of headers (14 for the file header plus 40 for the info header), then 3
            // bytes per pixel. A width of 300 gives 900-byte rows, already a multiple of four.
            int size = 54 + width * 3 * height;
            byte[] bmp = new byte[size];
            Encoding.ASCII.GetBytes("BM").CopyTo(bmp, 0);
            // Written from offset 2: file size, reserved zero, pixel offset 54, info header size
            // 40, width and height. Then planes 1 and 24 bits per pixel are packed into one int.
            // The pixel bytes stay zero.
            new[] { size, 0, 54, 40, width, height, 1 | 24 << 16 }.SelectMany(BitConverter.GetBytes).ToArray().CopyTo(bmp, 2);
            return bmp;
        }
    }
}
