// Replacement for iTextSharp 5, handing on to iTextSharp.LGPLv2.Core: the signing types that the
// signing library calls. Certificates cross as BouncyCastle 1.9 types and are handed to the package's
// own BouncyCastle through their encoded bytes.
extern alias lgpl;
extern alias bc2;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using BC2 = bc2::Org.BouncyCastle.X509;
using LP = lgpl::iTextSharp.text.pdf;
using LS = lgpl::iTextSharp.text.pdf.security;
using LX = lgpl::iTextSharp.text.xml.xmp;

namespace iTextSharp.text.pdf.security
{
    public interface IExternalSignature
    {
        /// <summary>A digest name such as SHA256.</summary>
        string GetHashAlgorithm();

        /// <summary>RSA, DSA or ECDSA.</summary>
        string GetEncryptionAlgorithm();

        /// <summary>Hashes the message and signs the hash.</summary>
        byte[] Sign(byte[] message);
    }

    public interface ITSAClient
    {
        int GetTokenSizeEstimate();

        /// <summary>An RFC 3161 timestamp token, DER encoded, for the given hash.</summary>
        byte[] GetTimeStampToken(byte[] imprint);
    }

    public interface ICrlClient
    {
        /// <summary>Encoded CRLs for checkCert, or from url when one is given.</summary>
        ICollection<byte[]> GetEncoded(X509Certificate checkCert, string url);
    }

    public enum CryptoStandard
    {
        CMS
    }

    public static class DigestAlgorithms
    {
        /// <summary>The OID of a digest name such as SHA-256 or SHA256; null when it is unknown.</summary>
        public static string GetAllowedDigests(string name) => LS.DigestAlgorithms.GetAllowedDigests(name);

        /// <summary>The digest name, such as SHA256, of an OID.</summary>
        public static string GetDigest(string oid) => LS.DigestAlgorithms.GetDigest(oid);
    }

    public class PdfPKCS7
    {
        private readonly LP.PdfPkcs7 _inner;

        internal PdfPKCS7(LP.PdfPkcs7 inner)
        {
            _inner = inner;
        }

        public X509Certificate SigningCertificate => Certificates.ToPortable(_inner.SigningCertificate);
    }

    internal static class Certificates
    {
        internal static X509Certificate ToPortable(BC2.X509Certificate certificate)
            => certificate == null ? null : new X509CertificateParser().ReadCertificate(certificate.GetEncoded());

        internal static BC2.X509Certificate ToPackage(X509Certificate certificate)
            => new BC2.X509CertificateParser().ReadCertificate(certificate.GetEncoded());
    }

    /// <summary>Asks a time-stamping authority over HTTP, with basic authentication when a user is given.</summary>
    public class TSAClientBouncyCastle : ITSAClient
    {
        private readonly LP.TsaClientBouncyCastle _inner;

        public TSAClientBouncyCastle(string url) : this(url, null, null)
        {
        }

        public TSAClientBouncyCastle(string url, string username, string password)
        {
            _inner = new LP.TsaClientBouncyCastle(url, username, password);
        }

        public int GetTokenSizeEstimate() => _inner.GetTokenSizeEstimate();

        public byte[] GetTimeStampToken(byte[] imprint) => _inner.GetTimeStampToken(null, imprint);
    }

    /// <summary>
    /// Downloads the CRLs named by the CRL distribution points of a chain's certificates, skipping any
    /// that cannot be downloaded or read.
    /// </summary>
    public class CrlClientOnline : ICrlClient
    {
        private readonly List<string> _urls = new List<string>();

        public CrlClientOnline(X509Certificate[] chain)
        {
            foreach (X509Certificate certificate in chain)
            {
                Asn1OctetString extension = certificate.GetExtensionValue(X509Extensions.CrlDistributionPoints);
                if (extension == null)
                    continue;
                foreach (DistributionPoint point in CrlDistPoint.GetInstance(X509ExtensionUtilities.FromExtensionValue(extension)).GetDistributionPoints())
                {
                    if (point.DistributionPointName?.PointType != DistributionPointName.FullName)
                        continue;
                    foreach (GeneralName name in GeneralNames.GetInstance(point.DistributionPointName.Name).GetNames())
                        if (name.TagNo == GeneralName.UniformResourceIdentifier)
                            _urls.Add(DerIA5String.GetInstance(name.Name).GetString());
                }
            }
        }

        public ICollection<byte[]> GetEncoded(X509Certificate checkCert, string url)
        {
            List<byte[]> crls = new List<byte[]>();
            foreach (string crlUrl in url != null ? new List<string> { url } : _urls.Distinct())
            {
                try
                {
                    using (WebClient client = new WebClient())
                        crls.Add(new X509CrlParser().ReadCrl(client.DownloadData(crlUrl)).GetEncoded());
                }
                catch (Exception)
                {
                    // A CRL that cannot be had is left out, as is one that cannot be read.
                }
            }
            return crls;
        }
    }

    public static class MakeSignature
    {
        /// <summary>
        /// Signs the document of sap with a detached CMS signature (the only standard), holding the CRLs that the first
        /// certificate of the chain to get any gets, and a timestamp when a client is given; then closes
        /// the document. No OCSP client is handed on: ocspClient is null.
        /// </summary>
        public static void SignDetached(PdfSignatureAppearance sap, IExternalSignature externalSignature, ICollection<X509Certificate> chain,
            ICollection<ICrlClient> crlList, object ocspClient, ITSAClient tsaClient, int estimatedSize, CryptoStandard sigtype)
        {
            List<byte[]> crls = new List<byte[]>();
            foreach (X509Certificate certificate in chain)
            {
                crls = (crlList ?? new ICrlClient[0]).SelectMany(client => client.GetEncoded(certificate, null) ?? new byte[0][]).ToList();
                if (crls.Count > 0)
                    break;
            }
            if (estimatedSize == 0)
                estimatedSize = 8192 + crls.Sum(crl => crl.Length + 10) + (tsaClient == null ? 0 : 4192);
            List<BC2.X509Certificate> packageChain = chain.Select(Certificates.ToPackage).ToList();
            sap.Inner.SetCrypto(sap.Inner.PrivKey, packageChain.ToArray(), sap.Inner.CrlList, sap.Inner.Filter);
            LS.MakeSignature.SignExternalContainer(sap.Inner,
                new SignatureContainer(externalSignature, packageChain, crls.Count > 0 ? crls : null, tsaClient), estimatedSize);
        }

        /// <summary>
        /// Builds the CMS with the package's PdfPkcs7, adding the CRLs to the signed attributes itself:
        /// the package's own SignDetached writes them as OCSP responses, and signs attributes that it then
        /// writes without them.
        /// </summary>
        private sealed class SignatureContainer : LS.IExternalSignatureContainer
        {
            private readonly IExternalSignature _signature;
            private readonly List<BC2.X509Certificate> _chain;
            private readonly ICollection<byte[]> _crls;
            private readonly ITSAClient _tsaClient;

            public SignatureContainer(IExternalSignature signature, List<BC2.X509Certificate> chain, ICollection<byte[]> crls, ITSAClient tsaClient)
            {
                _signature = signature;
                _chain = chain;
                _crls = crls;
                _tsaClient = tsaClient;
            }

            public void ModifySigningDictionary(LP.PdfDictionary signDic)
            {
                signDic.Put(LP.PdfName.Filter, LP.PdfName.AdobePpklite);
                signDic.Put(LP.PdfName.Subfilter, LP.PdfName.AdbePkcs7Detached);
            }

            public byte[] Sign(Stream data)
            {
                string hashAlgorithm = _signature.GetHashAlgorithm();
                LP.PdfPkcs7 pkcs7 = new LP.PdfPkcs7(_chain, hashAlgorithm, false);
                byte[] hash = LS.DigestAlgorithms.Digest(data, hashAlgorithm);
                Asn1EncodableVector signedAttributes = new Asn1EncodableVector(Asn1Set.GetInstance(pkcs7.GetAuthenticatedAttributeBytes(hash, null, null, LS.CryptoStandard.Cms)).ToArray());
                if (_crls != null)
                    signedAttributes.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(new DerObjectIdentifier("1.2.840.113583.1.1.8"), new DerSet(new DerSequence(
                        new DerTaggedObject(true, 0, new DerSequence(_crls.Select(crl => Asn1Object.FromByteArray(crl)).ToArray())))))); // adbe-revocationInfoArchival
                byte[] attributes = new DerSet(signedAttributes).GetDerEncoded();
                pkcs7.SetExternalDigest(_signature.Sign(attributes), null, _signature.GetEncryptionAlgorithm());
                ContentInfo content = ContentInfo.GetInstance(Asn1Object.FromByteArray(
                    pkcs7.GetEncodedPkcs7(hash, _tsaClient == null ? null : new TsaClient(_tsaClient), null, null, LS.CryptoStandard.Cms)));

                // Puts back the attributes that were signed.
                SignedData signedData = SignedData.GetInstance(content.Content);
                SignerInfo signer = SignerInfo.GetInstance(signedData.SignerInfos[0]);
                signer = new SignerInfo(signer.SignerID, signer.DigestAlgorithm, Asn1Set.GetInstance(attributes),
                    signer.DigestEncryptionAlgorithm, signer.EncryptedDigest, signer.UnauthenticatedAttributes);
                signedData = new SignedData(signedData.DigestAlgorithms, signedData.EncapContentInfo, signedData.Certificates, signedData.CRLs, new DerSet(signer));
                return new ContentInfo(content.ContentType, signedData).GetDerEncoded();
            }
        }

        private sealed class TsaClient : LP.ITsaClient
        {
            private readonly ITSAClient _client;

            public TsaClient(ITSAClient client)
            {
                _client = client;
            }

            public int GetTokenSizeEstimate() => _client.GetTokenSizeEstimate();
            public byte[] GetTimeStampToken(LP.PdfPkcs7 caller, byte[] imprint) => _client.GetTimeStampToken(imprint);
        }
    }
}

namespace iTextSharp.text.xml.xmp
{
    /// <summary>Writes XMP metadata (Dublin Core, PDF and XMP basic schemas) from Info-style entries.</summary>
    public class XmpWriter
    {
        private readonly LX.XmpWriter _inner;

        public XmpWriter(Stream os, Dictionary<string, string> info)
        {
            _inner = new LX.XmpWriter(os, new lgpl::System.util.NullValueDictionary<string, string>(info));
        }

        public void Close() => _inner.Close();
    }
}
