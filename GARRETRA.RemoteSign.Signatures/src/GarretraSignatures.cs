/*
 * Signs PDF documents with a detached CMS signature, using either a key on a PKCS#11 token or a
 * private key from the current user's certificate store. Signer.SignPdf takes a
 * RemoteSignatureRequest and first embeds any attachments through AttachmentHandler while the PDF
 * is still unsigned. It then opens an append-mode signature stamper, places an optional scaled
 * signature image, writes metadata and passes an ISignature built by SignatureFactory to iText's
 * MakeSignature. Both signer types derive from SignatureBase, which supplies the certificate
 * chain, the digest name taken from the certificate's own signature algorithm, and the DER
 * conversion of raw DSA/ECDSA output. Each subclass sets the certificate and key family in its
 * constructor, and its Dispose releases the token session or the key.
 */
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.Factories;

using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Collections.Generic;
using System.Collections;

using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using iTextSharp.text.xml.xmp;

using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509.Store;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace GARRETRA.RemoteSign.Signatures
{
    /// <summary>
    /// Attachment to embed in the PDF before signing: Content holds the file bytes, Name becomes
    /// the embedded file name and Description is passed to iText alongside it.
    /// </summary>
    [Serializable()]
    public sealed class AttachmentItem
    {
        public byte[] Content { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }

    public static class AttachmentHandler
    {
        /// <summary>
        /// Returns a new PDF with each attachment embedded, or the input array itself when
        /// Attachments is null or the PDF already has at least one signature field. Attachments go
        /// only into an unsigned document because this stamper rewrites the whole file rather than
        /// appending a revision, which would break existing signatures. An empty array still runs
        /// through the stamper and yields a rewritten copy.
        /// </summary>
        public static Byte[] AddAttachments(Byte[] Pdf, AttachmentItem[] Attachments)
        {
            if (Attachments != null && GetPdfSignCount(Pdf) == 0)
            {
                using (iTextSharp.text.pdf.PdfReader Reader = new iTextSharp.text.pdf.PdfReader(Pdf))
                {
                    using (MemoryStream _MemoryStream = new MemoryStream())
                    {
                        using (iTextSharp.text.pdf.PdfStamper _PdfStamper = new iTextSharp.text.pdf.PdfStamper(Reader, _MemoryStream))
                        {
                            foreach (AttachmentItem _Attachment in Attachments)
                            {
                                // A null file path makes iText embed the given bytes instead of
                                // reading a file from disk.
                                PdfFileSpecification Filespec = PdfFileSpecification.FileEmbedded(_PdfStamper.Writer, null, _Attachment.Name, _Attachment.Content);
                                _PdfStamper.AddFileAttachment(_Attachment.Description, Filespec);
                            }
                        }

                        // The stamper has been disposed by this point, so the stream holds the
                        // complete PDF, and ToArray works even if the stamper closed the
                        // MemoryStream.
                        Reader.Close();
                        return _MemoryStream.ToArray();
                    }
                }
            }
            else
                return Pdf;
        }

        /// <summary>
        /// Counts signature fields by trying up to three ways per field: full iText verification,
        /// then parsing the raw CMS blob from /Contents and counting its signers, and if both fail
        /// the field is still counted once. The result is zero only when Pdf is null or has no
        /// signature fields. For example, one field whose CMS holds two signers yields 2.
        /// </summary>
        private static int GetPdfSignCount(byte[] Pdf)
        {
            int result = 0;

            if(Pdf != null)
            {
                using (PdfReader _PdfReader = new PdfReader(Pdf))
                {
                    AcroFields _AcroFields = _PdfReader.AcroFields;
                    var names = _AcroFields.GetSignatureNames();

                    foreach (string name in names)
                    {
                        try
                        {
                            // VerifySignature throws for signatures iText cannot decode, and any
                            // exception here moves this field to the raw CMS path below.
                            PdfPKCS7 _PdfPKCS7 = _AcroFields.VerifySignature(name);
                            Org.BouncyCastle.X509.X509Certificate _Certificate = _PdfPKCS7.SigningCertificate;
                            result++;
                        }
                        catch
                        {
                            try
                            {
                                var _PdfDictionary = _AcroFields.GetSignatureDictionary(name);
                                var _PdfString = _PdfDictionary.GetAsString(PdfName.CONTENTS);

                                var _CmsSignedData = new CmsSignedData(_PdfString.GetOriginalBytes());
                                IX509Store _IX509StoreCMSCollection = _CmsSignedData.GetCertificates("COLLECTION");
                                foreach (SignerInformation _SignerInformation in _CmsSignedData.GetSignerInfos().GetSigners())
                                {
                                    // Indexing element 0 throws when no certificate matches the
                                    // signer ID, and that exception reaches the outer catch, which
                                    // adds one to the count.
                                    ArrayList _ArrayList = new ArrayList(_IX509StoreCMSCollection.GetMatches(_SignerInformation.SignerID));
                                    X509Certificate _Certificate = (X509Certificate)_ArrayList[0];
                                    result++;
                                }
                            }
                            catch
                            {
                                result++;
                            }
                        }
                    }
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Signs through a PKCS#11 token. The constructor loads the module, logs in on slot 0, finds
    /// the token certificate with the given certificate's serial number and the keys sharing its
    /// CKA_ID, then keeps the session open for Sign until Dispose.
    /// </summary>
    public class Pkcs11Signature : SignatureBase, IExternalSignature
    {
        /// <summary>
        /// Field initializers run before the constructor body, so if the windir variable is
        /// missing, Path.Combine throws during construction.
        /// </summary>
        private readonly string LIBRARY_PATH = Path.Combine(Environment.GetEnvironmentVariable("windir"), @"System32\eTPKCS11.dll");
        private string _pin;
        private IPkcs11Library _pkcs11Library;
        private ISlot _slot;
        private ISession _session;
        /// <summary>
        /// Holds token object handles that are valid only while _session is open; CloseSession
        /// clears them.
        /// </summary>
        private Pkcs11SignatureWrapper _signatureDatas;

        public Pkcs11Signature(string Pin, X509Certificate2 Certificate)
        {
            Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
            // A null PIN becomes an empty string before login.
            _pin = Pin != null ? Pin : "";
            _pkcs11Library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, LIBRARY_PATH, AppType.MultiThreaded);
            try
            {
                // Only the slot with ID 0 is used. Find returns null when it is absent, and the
                // OpenSession call that follows then throws into the catch below.
                _slot = _pkcs11Library.GetSlotList(SlotsType.WithOrWithoutTokenPresent).Find(slot => slot.SlotId == 0);
                LoadSignatureDatas(DotNetUtilities.FromX509Certificate(Certificate));
                LoadCertificate();
            }
            catch
            {
                // Releases whatever was opened so far, session and library, before rethrowing the
                // original exception.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Opens a read-only session, logs in as user and scans every certificate object for one
        /// whose CKA_SERIAL_NUMBER equals the given certificate's serial. Its CKA_ID links the
        /// public and private key objects, and the private key's CKA_KEY_TYPE sets
        /// _encryptionAlgorithm. Throws NotSupportedException when no certificate matches or no
        /// private key of type RSA, DSA or ECDSA shares the ID.
        /// </summary>
        private void LoadSignatureDatas(Org.BouncyCastle.X509.X509Certificate Certificate)
        {
            _signatureDatas = new Pkcs11SignatureWrapper();
            _session = _slot.OpenSession(SessionType.ReadOnly);
            _session.Login(CKU.CKU_USER, _pin);

            List<IObjectAttribute> searchTemplate = new List<IObjectAttribute>()
            {
                new ObjectAttributeFactory().Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE)
            };

            List<IObjectHandle> allFoundObjects = _session.FindAllObjects(searchTemplate);

            foreach (IObjectHandle foundObject in allFoundObjects)
            {
                List<IObjectAttribute> certificateAttributes = _session.GetAttributeValue(foundObject, new List<CKA> { CKA.CKA_SERIAL_NUMBER, CKA.CKA_ID });

                // CKA_SERIAL_NUMBER holds a DER INTEGER, and parsing it then calling ToString
                // gives the decimal value, the same form the certificate's BigInteger serial
                // prints. If several certificates match, the last one found wins.
                if (Certificate.SerialNumber.ToString() == Asn1Object.FromByteArray(certificateAttributes[0].GetValueAsByteArray()).ToString())
                {
                    _signatureDatas.IdName = certificateAttributes[1].GetValueAsString();
                    _signatureDatas.Id = certificateAttributes[1].GetValueAsByteArray();
                    _signatureDatas.Certificate = foundObject;
                }
            }

            if (_signatureDatas.Id != null)
            {
                List<IObjectAttribute> publicKeySearchTemplate = new List<IObjectAttribute>()
                {
                    new ObjectAttributeFactory().Create(CKA.CKA_CLASS         , CKO.CKO_PUBLIC_KEY),
                    new ObjectAttributeFactory().Create(CKA.CKA_ID            , _signatureDatas.Id)
                };

                List<IObjectHandle> foundPublicKeys = _session.FindAllObjects(publicKeySearchTemplate);

                // When several public keys share the ID, the last one is kept.
                foreach (IObjectHandle foundObjectkey in foundPublicKeys)
                {
                    _signatureDatas.PublicKey = foundObjectkey;
                }

                List<IObjectAttribute> privateKeySearchTemplate = new List<IObjectAttribute>()
                {
                    new ObjectAttributeFactory().Create(CKA.CKA_CLASS         , CKO.CKO_PRIVATE_KEY),
                    new ObjectAttributeFactory().Create(CKA.CKA_ID            , _signatureDatas.Id)
                };

                List<IObjectHandle> foundPrivateKeys = _session.FindAllObjects(privateKeySearchTemplate);

                foreach (IObjectHandle foundObjectkey in foundPrivateKeys)
                {
                    _signatureDatas.PrivateKey = foundObjectkey;
                    List<IObjectAttribute> keyTypeAttributes = _session.GetAttributeValue(foundObjectkey, new List<CKA> { CKA.CKA_KEY_TYPE });

                    // Key types other than these three leave _encryptionAlgorithm as it was; if it
                    // is still null, the check after the loop throws.
                    switch (keyTypeAttributes[0].GetValueAsUlong())
                    {
                        case (ulong)CKK.CKK_RSA:
                            _encryptionAlgorithm = EncryptionAlgorithms.RSA;
                            break;

                        case (ulong)CKK.CKK_DSA:
                            _encryptionAlgorithm = EncryptionAlgorithms.DSA;
                            break;

                        case (ulong)CKK.CKK_ECDSA:
                            _encryptionAlgorithm = EncryptionAlgorithms.ECDSA;
                            break;
                    }
                }
            }

            // Passing this check requires both a matching certificate and a private key of a
            // supported type with the same ID.
            if (_encryptionAlgorithm == null || _signatureDatas.Id == null)
                throw new NotSupportedException();
        }

        private void LoadCertificate()
        {
            // CKA_VALUE holds the DER certificate, so _certificate becomes the token's own copy,
            // which Chain and GetHashAlgorithm then read.
            List<IObjectAttribute> certificateValueAttributes = _session.GetAttributeValue(_signatureDatas.Certificate, new List<CKA>() { CKA.CKA_VALUE, CKA.CKA_LABEL });
            _certificate = new Org.BouncyCastle.X509.X509Certificate(X509CertificateStructure.GetInstance(certificateValueAttributes[0].GetValueAsByteArray()));
        }

        /// <summary>
        /// Picks a combined hash-and-sign mechanism so the token hashes the message itself. The
        /// digest name comes from GetHashAlgorithm: a certificate signed with SHA256withRSA on an
        /// RSA key selects CKM_SHA256_RSA_PKCS. Digest names outside the five listed throw
        /// NotSupportedException naming the pair.
        /// </summary>
        public override byte[] Sign(byte[] message)
        {
            string hashAlgorithm = GetHashAlgorithm();
            MechanismFactory factory = new MechanismFactory();
            IMechanism mechanism;

            switch (_encryptionAlgorithm)
            {
                case EncryptionAlgorithms.RSA:
                    switch (hashAlgorithm)
                    {
                        case "SHA1":
                            mechanism = factory.Create(CKM.CKM_SHA1_RSA_PKCS);
                            break;

                        case "SHA224":
                            mechanism = factory.Create(CKM.CKM_SHA224_RSA_PKCS);
                            break;

                        case "SHA256":
                            mechanism = factory.Create(CKM.CKM_SHA256_RSA_PKCS);
                            break;

                        case "SHA384":
                            mechanism = factory.Create(CKM.CKM_SHA384_RSA_PKCS);
                            break;

                        case "SHA512":
                            mechanism = factory.Create(CKM.CKM_SHA512_RSA_PKCS);
                            break;

                        default:
                            throw new NotSupportedException(hashAlgorithm + "withRSA");
                    }
                    break;

                case EncryptionAlgorithms.DSA:
                    switch (hashAlgorithm)
                    {
                        case "SHA1":
                            mechanism = factory.Create(CKM.CKM_DSA_SHA1);
                            break;

                        case "SHA224":
                            mechanism = factory.Create(CKM.CKM_DSA_SHA224);
                            break;

                        case "SHA256":
                            mechanism = factory.Create(CKM.CKM_DSA_SHA256);
                            break;

                        case "SHA384":
                            mechanism = factory.Create(CKM.CKM_DSA_SHA384);
                            break;

                        case "SHA512":
                            mechanism = factory.Create(CKM.CKM_DSA_SHA512);
                            break;

                        default:
                            throw new NotSupportedException(hashAlgorithm + "withDSA");
                    }
                    break;

                case EncryptionAlgorithms.ECDSA:
                    switch (hashAlgorithm)
                    {
                        case "SHA1":
                            mechanism = factory.Create(CKM.CKM_ECDSA_SHA1);
                            break;

                        case "SHA224":
                            mechanism = factory.Create(CKM.CKM_ECDSA_SHA224);
                            break;

                        case "SHA256":
                            mechanism = factory.Create(CKM.CKM_ECDSA_SHA256);
                            break;

                        case "SHA384":
                            mechanism = factory.Create(CKM.CKM_ECDSA_SHA384);
                            break;

                        case "SHA512":
                            mechanism = factory.Create(CKM.CKM_ECDSA_SHA512);
                            break;

                        default:
                            throw new NotSupportedException(hashAlgorithm + "withECDSA");
                    }
                    break;

                default:
                    throw new NotSupportedException();
            }

            // DSA and ECDSA mechanisms return r and s concatenated, while CMS needs a DER
            // SEQUENCE, so those results are converted. RSA output is used as returned.
            if (_encryptionAlgorithm == EncryptionAlgorithms.ECDSA || _encryptionAlgorithm == EncryptionAlgorithms.DSA)
                return ConstructEcdsaSigValue(_session.Sign(mechanism, _signatureDatas.PrivateKey, message));
            else
                return _session.Sign(mechanism, _signatureDatas.PrivateKey, message);
        }

        /// <summary>
        /// Closes the session, whose handles belong to the loaded module, before unloading the
        /// module.
        /// </summary>
        public override void Dispose()
        {
            CloseSession();
            _slot = null;
            _pkcs11Library.Dispose();
        }

        private void CloseSession()
        {
            if (_session != null)
            {
                try
                {
                    _session.Dispose();
                }
                finally
                {
                    // Runs even when disposing the session throws, so no handle outlives the
                    // session.
                    _signatureDatas.Certificate = null;
                    _signatureDatas.PublicKey = null;
                    _signatureDatas.PrivateKey = null;
                    _session = null;
                }
            }
        }
    }

    /// <summary>
    /// Token object handles and the shared CKA_ID found for one certificate; IdName is that same ID
    /// read as a string.
    /// </summary>
    public class Pkcs11SignatureWrapper
    {
        public byte[] Id { get; set; }
        public string IdName { get; set; }
        public IObjectHandle PrivateKey { get; set; }
        public IObjectHandle PublicKey { get; set; }
        public IObjectHandle Certificate { get; set; }
    }

    /// <summary>
    /// Signs with a private key taken from an X509Certificate2, trying RSA, then DSA, then ECDSA;
    /// the first key found decides _encryptionAlgorithm.
    /// </summary>
    public class RemoteSignature : SignatureBase, IExternalSignature
    {
        private AsymmetricAlgorithm _privateKey;

        public RemoteSignature(X509Certificate2 Certificate)
        {
            _certificate = DotNetUtilities.FromX509Certificate(Certificate);
            AsymmetricAlgorithm _AsymmetricAlgorithm = Certificate.GetRSAPrivateKey();
            if (_AsymmetricAlgorithm != null)
            {
                _encryptionAlgorithm = EncryptionAlgorithms.RSA;
                _privateKey = _AsymmetricAlgorithm;
            }
            else
            {
                _AsymmetricAlgorithm = Certificate.GetDSAPrivateKey();
                if (_AsymmetricAlgorithm != null)
                {
                    _encryptionAlgorithm = EncryptionAlgorithms.DSA;
                    _privateKey = _AsymmetricAlgorithm;
                }
                else
                {
                    _AsymmetricAlgorithm = Certificate.GetECDsaPrivateKey();

                    if (_AsymmetricAlgorithm != null)
                    {
                        _encryptionAlgorithm = EncryptionAlgorithms.ECDSA;
                        _privateKey = _AsymmetricAlgorithm;
                    }
                }
            }

            // No RSA, DSA or ECDSA private key was available for this certificate.
            if (_privateKey == null)
                throw new NotSupportedException();
        }

        /// <summary>
        /// SignData hashes the message with the digest from GetHashAlgorithm. RSA uses PKCS#1 v1.5
        /// padding. DSA and ECDSA results from .NET are r||s by default and are DER-encoded for
        /// CMS. Returns null only if _encryptionAlgorithm is unset, which the constructor rules
        /// out.
        /// </summary>
        public override byte[] Sign(byte[] message)
        {
            switch (_encryptionAlgorithm)
            {
                case EncryptionAlgorithms.RSA:
                    return ((RSA)_privateKey).SignData(message, new HashAlgorithmName(GetHashAlgorithm()), RSASignaturePadding.Pkcs1);

                case EncryptionAlgorithms.DSA:
                    return ConstructEcdsaSigValue(((DSA)_privateKey).SignData(message, new HashAlgorithmName(GetHashAlgorithm())));

                case EncryptionAlgorithms.ECDSA:
                    return ConstructEcdsaSigValue(((ECDsa)_privateKey).SignData(message, new HashAlgorithmName(GetHashAlgorithm())));
            }

            return null;
        }

        public override void Dispose()
        {
            _privateKey.Dispose();
        }
    }

    [Serializable()]
    public class RemoteSignatureResponse
    {
        public string RequestId { get; set; }
        public string GarretraDatabase { get; set; }
        public Byte[] FileContent { get; set; }
    }

    /// <summary>
    /// Everything Signer needs: the PDF, signing options, certificate, timestamp settings, image
    /// placement, metadata and attachments.
    /// </summary>
    [Serializable()]
    public class RemoteSignatureRequest
    {
        public string id { get; set; }
        public DateTime Created { get; set; }
        public string GarretraDatabase { get; set; }
        public string UserName { get; set; }
        public string ESignId { get; set; }
        public Byte[] FileContent { get; set; }
        /// <summary>
        /// Cast to SignatureTypes in SignPdf: 1 selects the PKCS#11 signer and 2 the
        /// certificate-store signer; any other value makes SignatureFactory.Create return null.
        /// </summary>
        public byte Type { get; set; }
        /// <summary>
        /// Base64 of the certificate; only its serial number is used to locate the store
        /// certificate that has a private key.
        /// </summary>
        public string Certificate { get; set; }
        /// <summary>
        /// Null or empty skips timestamping; when TimestampLogin is set, it and TimestampPassword
        /// are passed to the TSA client as credentials.
        /// </summary>
        public string TimestampUrl { get; set; }
        public string TimestampLogin { get; set; }
        public string TimestampPassword { get; set; }
        public string Reason { get; set; }
        public string Location { get; set; }
        public string Author { get; set; }
        public string Title { get; set; }
        public string Subject { get; set; }
        public string Keywords { get; set; }
        public string Producer { get; set; }
        public string Creator { get; set; }
        /// <summary>
        /// Base64 image data; null or empty produces an invisible signature.
        /// </summary>
        public string SignatureImage { get; set; }
        /// <summary>
        /// Compared with SignatureImageXValues; null counts as Left.
        /// </summary>
        public Byte? SignatureImageX { get; set; }
        /// <summary>
        /// Compared with SignatureImageYValues; null counts as Bottom.
        /// </summary>
        public Byte? SignatureImageY { get; set; }
        /// <summary>
        /// Null or 0 selects the first page, and any other value selects the last page.
        /// </summary>
        public Byte? SignatureImagePage { get; set; }
        /// <summary>
        /// PDF points. For Left it is the x coordinate itself, and for Right it is the distance
        /// from the page's right edge.
        /// </summary>
        public Int32? SignatureImageOffsetX { get; set; }
        public Int32? SignatureImageOffsetY { get; set; }
        public AttachmentItem[] Attachments { get; set; }
    }

    /// <summary>
    /// Common base for both signers: subclass constructors set _certificate and
    /// _encryptionAlgorithm, and Chain and GetHashAlgorithm read _certificate, so it must be set
    /// before either is used.
    /// </summary>
    public abstract class SignatureBase : IExternalSignature, ISignature, IDisposable
    {
        protected X509Certificate _certificate;
        /// <summary>
        /// Nullable so that "not determined" stays distinct from DSA, whose enum value is 0.
        /// </summary>
        protected EncryptionAlgorithms? _encryptionAlgorithm;

        /// <summary>
        /// Builds the chain anew on each read with .NET's X509Chain under the default policy and
        /// converts each element to BouncyCastle, leaf first as ChainElements lists it. Build's
        /// boolean result is not consulted, so whatever elements it assembled are returned. Returns
        /// null when no certificate is set.
        /// </summary>
        public X509Certificate[] Chain
        {
            get
            {
                if (_certificate != null)
                {
                    X509Chain _X509Chain = new X509Chain();
                    _X509Chain.Build(new X509Certificate2(DotNetUtilities.ToX509Certificate(_certificate)));
                    List<X509Certificate> _X509Certificate = new List<X509Certificate>();

                    X509ChainElementEnumerator _X509ChainElementEnumerator = _X509Chain.ChainElements.GetEnumerator();
                    while (_X509ChainElementEnumerator.MoveNext())
                    {
                        X509ChainElement _X509ChainElement = _X509ChainElementEnumerator.Current;
                        _X509Certificate.Add(DotNetUtilities.FromX509Certificate(_X509ChainElement.Certificate));
                    }

                    return _X509Certificate.ToArray();
                }
                else
                    return null;
            }
        }

        /// <summary>
        /// Takes the part of the certificate's signature algorithm name before "WITH"
        /// (SHA256WITHRSA gives SHA256) and passes it through iText's digest tables, name to OID
        /// and back to iText's name, producing the form the Sign switches match. Names without
        /// "WITH" fall back to SHA-256.
        /// </summary>
        public virtual string GetHashAlgorithm()
        {
            if ((_certificate.SigAlgName ?? "").ToUpper().Contains("WITH"))
            {
                string alg = (_certificate.SigAlgName ?? "").ToUpper().Substring(0, (_certificate.SigAlgName ?? "").ToUpper().IndexOf("WITH"));
                return DigestAlgorithms.GetDigest(DigestAlgorithms.GetAllowedDigests(alg));
            }
            else
                return DigestAlgorithms.GetDigest(DigestAlgorithms.GetAllowedDigests("SHA-256"));
        }

        /// <summary>
        /// Key family name iText reads for the CMS; null while _encryptionAlgorithm is unset.
        /// </summary>
        public virtual string GetEncryptionAlgorithm()
        {
            switch (_encryptionAlgorithm)
            {
                case EncryptionAlgorithms.RSA:
                    return "RSA";

                case EncryptionAlgorithms.DSA:
                    return "DSA";

                case EncryptionAlgorithms.ECDSA:
                    return "ECDSA";
            }

            return null;
        }

        public abstract byte[] Sign(byte[] message);

        public virtual void Dispose()
        {
        }

        /// <summary>
        /// Converts a raw signature, r and s concatenated in equal halves, into the DER SEQUENCE of
        /// two INTEGERs that CMS expects. Each half is read as an unsigned big-endian number; for
        /// example, a 64-byte P-256 value splits into two 32-byte integers. Null input throws, as
        /// does a length below 2 or an odd length.
        /// </summary>
        protected byte[] ConstructEcdsaSigValue(byte[] rs)
        {
            if (rs == null)
            {
                throw new ArgumentNullException("rs");
            }
            if (rs.Length < 2 || rs.Length % 2 != 0)
            {
                throw new ArgumentException("Invalid length", "rs");
            }

            int n = rs.Length / 2;

            byte[] r = new byte[n];
            Array.Copy(rs, 0, r, 0, n);
            var rInt = new Org.BouncyCastle.Math.BigInteger(1, r);

            byte[] s = new byte[n];
            Array.Copy(rs, n, s, 0, n);
            var sInt = new Org.BouncyCastle.Math.BigInteger(1, s);

            var derSequence = new DerSequence(new DerInteger(rInt), new DerInteger(sInt));
            return derSequence.GetDerEncoded();
        }
    }

    /// <summary>
    /// What SignatureFactory returns: an iText external signature that also exposes its chain and
    /// must be disposed after use.
    /// </summary>
    public interface ISignature : IExternalSignature, IDisposable
    {
        Org.BouncyCastle.X509.X509Certificate[] Chain { get; }
    }

    public enum EncryptionAlgorithms
    {
        DSA = 0,
        RSA,
        ECDSA
    }

    public static class SignatureFactory
    {
        /// <summary>
        /// Same as the three-argument overload with no PIN.
        /// </summary>
        public static ISignature Create(SignatureTypes SignatureType, X509Certificate2 Certificate)
        {
            return SignatureFactory.Create(SignatureType, Certificate, null);
        }

        /// <summary>
        /// Looks up the certificate again in the current user's store, so a private key is
        /// attached, then builds the signer for the requested type. None and unknown types return
        /// null, and the PIN is used only by the PKCS#11 signer.
        /// </summary>
        public static ISignature Create(SignatureTypes SignatureType, X509Certificate2 Certificate, string Pin)
        {
            if (Pin == null)
                Pin = string.Empty;

            switch (SignatureType)
            {
                case SignatureTypes.Remote:
                    return new RemoteSignature(SignatureFactory.GetCertificateWithPrivateKey(Certificate));

                case SignatureTypes.Pkcs11Native:
                    return new Pkcs11Signature(Pin, SignatureFactory.GetCertificateWithPrivateKey(Certificate));
            }

            return null;
        }

        /// <summary>
        /// Searches the current user's personal store by serial number with validOnly false, so
        /// expired or untrusted certificates also match. Returns the first match; when nothing
        /// matches, the indexer throws.
        /// </summary>
        private static X509Certificate2 GetCertificateWithPrivateKey(X509Certificate2 CertificateToFind)
        {
            string serial = CertificateToFind.SerialNumber;

            using (X509Store _X509Store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                _X509Store.Open(OpenFlags.MaxAllowed);
                X509Certificate2Collection certs = _X509Store.Certificates.Find(X509FindType.FindBySerialNumber, serial, false);
                return certs[0];
            }
        }
    }

    public class Signer
    {
        public RemoteSignatureRequest Request { get; set; }

        public Signer(RemoteSignatureRequest Request)
        {
            this.Request = Request;
        }

        /// <summary>
        /// Produces the signed PDF: an optional timestamp client, attachments embedded while the
        /// file is still unsigned, then a signature added as a new revision with an optional
        /// visible image, Info and XMP metadata, reason and location. Throws if Request.Certificate
        /// is not valid base64 or its serial is not in the current user's store.
        /// </summary>
        public Byte[] SignPdf()
        {
            ITSAClient _ITSAClient = null;

            if (!string.IsNullOrEmpty(Request.TimestampUrl))
            {
                if (string.IsNullOrEmpty(Request.TimestampLogin))
                    _ITSAClient = new TSAClientBouncyCastle(Request.TimestampUrl);
                else
                    _ITSAClient = new TSAClientBouncyCastle(Request.TimestampUrl, Request.TimestampLogin, Request.TimestampPassword);
            }

            byte[] AttachedFile = AttachmentHandler.AddAttachments(Request.FileContent, Request.Attachments);

            using (PdfReader _PdfReader = new PdfReader(AttachedFile))
            {
                using (MemoryStream _MemoryStream = new MemoryStream())
                {
                    // '\0' keeps the PDF version, null means no temporary file, and true appends
                    // the signature as a new revision so earlier content and signatures are
                    // preserved.
                    using (PdfStamper _PdfStamper = PdfStamper.CreateSignature(_PdfReader, _MemoryStream, '\0', null, true))
                    {
                        ISignature _ISignature;
                        List<ICrlClient> _ICrlClient;

                        if (!string.IsNullOrEmpty(Request.SignatureImage))
                        {
                            float MaxSignatureImageHeight = 150.00f;
                            float MaxSignatureImageWidth = 150.00f;
                            float OffsetX = Request.SignatureImageOffsetX.GetValueOrDefault();
                            float OffsetY = Request.SignatureImageOffsetY.GetValueOrDefault();
                            // The comparison uses the enum's value 0, so an unset page field also
                            // lands on page 1.
                            int Page = Request.SignatureImagePage.GetValueOrDefault() == (byte)SignatureImagePageValues.First ? 1 : _PdfReader.NumberOfPages;

                            Image _SignatureImage = Image.GetInstance(Convert.FromBase64String(Request.SignatureImage));
                            float HeightImage = _SignatureImage.Height;
                            float WidthImage = _SignatureImage.Width;
                            // Scales down keeping the aspect ratio so neither side exceeds 150
                            // points. A 300×100 image gives wfactor 0.5, hfactor 1.5 and mfactor
                            // 0.5, ending at 150×50. Images within the limit keep their size.
                            if (HeightImage > MaxSignatureImageHeight || WidthImage > MaxSignatureImageWidth)
                            {
                                float wfactor = MaxSignatureImageWidth / _SignatureImage.Width;
                                float hfactor = MaxSignatureImageHeight / _SignatureImage.Height;
                                float mfactor = wfactor < hfactor ? wfactor : hfactor;
                                HeightImage = _SignatureImage.Height * mfactor;
                                WidthImage = _SignatureImage.Width * mfactor;
                            }

                            // For Right, the offset counts leftward from the page's right edge:
                            // Right 595, width 150 and offset 20 give x 425.
                            if (Request.SignatureImageX.GetValueOrDefault() == (byte)SignatureImageXValues.Right)
                                OffsetX = _PdfReader.GetPageSize(Page).Right - WidthImage - Request.SignatureImageOffsetX.GetValueOrDefault();

                            // For Top, the offset counts down from the top edge: Top 842, height
                            // 50 and offset 30 give y 762.
                            if (Request.SignatureImageY.GetValueOrDefault() == (byte)SignatureImageYValues.Top)
                                OffsetY = _PdfReader.GetPageSize(Page).Top - HeightImage - Request.SignatureImageOffsetY.GetValueOrDefault();

                            _PdfStamper.SignatureAppearance.SetVisibleSignature(new Rectangle(OffsetX, OffsetY, OffsetX + WidthImage, OffsetY + HeightImage), Page, null);
                            _PdfStamper.SignatureAppearance.Image = _SignatureImage;
                        }

                        // The Info dictionary and the XMP packet get the same six entries, so both
                        // metadata forms agree.
                        _PdfStamper.MoreInfo = GetMetadataAsDictionary();
                        _PdfStamper.XmpMetadata = GetMetadataAsByteArray();
                        // Empty strings become null so iText leaves the entry out.
                        _PdfStamper.SignatureAppearance.Reason = !string.IsNullOrEmpty(Request.Reason) ? Request.Reason : null;
                        _PdfStamper.SignatureAppearance.Location = !string.IsNullOrEmpty(Request.Location) ? Request.Location : null;
                        // Request.Type picks the signer, and the request's certificate bytes only
                        // identify which store certificate to use.
                        _ISignature = SignatureFactory.Create((SignatureTypes)Request.Type, new X509Certificate2(Convert.FromBase64String(Request.Certificate)));
                        // Disposing the signer closes the token session or private key once
                        // SignDetached returns, before the stamper closes.
                        using (_ISignature)
                        {
                            // CRLs for the chain's certificates are fetched online and embedded.
                            // An estimated size of 0 lets iText compute the space to reserve, and
                            // no OCSP client is passed.
                            _ICrlClient = new List<ICrlClient>() { new CrlClientOnline(_ISignature.Chain) };
                            MakeSignature.SignDetached(_PdfStamper.SignatureAppearance, _ISignature, _ISignature.Chain, _ICrlClient, null, _ITSAClient, 0, CryptoStandard.CMS);
                        }
                    }

                    return _MemoryStream.ToArray();
                }
            }
        }

        /// <summary>
        /// Serializes the six metadata entries as an XMP packet; closing the writer completes the
        /// packet before the bytes are read.
        /// </summary>
        public byte[] GetMetadataAsByteArray()
        {
            Dictionary<string, string> DictionaryMetadataResult = new Dictionary<string, string>();
            DictionaryMetadataResult.Add("Author", Request.Author);
            DictionaryMetadataResult.Add("Title", Request.Title);
            DictionaryMetadataResult.Add("Subject", Request.Subject);
            DictionaryMetadataResult.Add("Keywords", Request.Keywords);
            DictionaryMetadataResult.Add("Producer", Request.Producer);
            DictionaryMetadataResult.Add("Creator", Request.Creator);

            using (MemoryStream stream = new MemoryStream())
            {
                XmpWriter _XmpWriter = new XmpWriter(stream, DictionaryMetadataResult);
                _XmpWriter.Close();

                return stream.ToArray();
            }
        }

        /// <summary>
        /// Same six fixed keys as the XMP version; values are taken from the request as they are
        /// and may be null.
        /// </summary>
        public Dictionary<string, string> GetMetadataAsDictionary()
        {
            Dictionary<string, string> DictionaryMetadataResult = new Dictionary<string, string>();
            DictionaryMetadataResult.Add("Author", Request.Author);
            DictionaryMetadataResult.Add("Title", Request.Title);
            DictionaryMetadataResult.Add("Subject", Request.Subject);
            DictionaryMetadataResult.Add("Keywords", Request.Keywords);
            DictionaryMetadataResult.Add("Producer", Request.Producer);
            DictionaryMetadataResult.Add("Creator", Request.Creator);

            return DictionaryMetadataResult;
        }
    }

    public enum ESignPurposes
    {
        EInvoice = 0,
        CustomWithAttachment = 1,
        Individual = 2,
        Organization = 3,
        CustomWithAttachmentForCopy = 4
    }

    /// <summary>
    /// These numeric values are what RemoteSignatureRequest.Type carries.
    /// </summary>
    public enum SignatureTypes
    {
        None = 0,
        Pkcs11Native = 1,
        Remote = 2
    }

    /// <summary>
    /// Compared with the byte in SignatureImageX; the default 0 means Left.
    /// </summary>
    public enum SignatureImageXValues
    {
        Left = 0,
        Right = 1
    }

    public enum SignatureImageYValues
    {
        Bottom = 0,
        Top = 1
    }

    /// <summary>
    /// Only First is tested by value, so any byte other than 0 selects the last page.
    /// </summary>
    public enum SignatureImagePageValues
    {
        First = 0,
        Last = 1
    }
}
