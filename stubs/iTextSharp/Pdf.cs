// Replacement for iTextSharp 5, handing on to iTextSharp.LGPLv2.Core: the PDF types that the signing
// library calls, under its names, each wrapping the package's own.
extern alias lgpl;
using System;
using System.Collections.Generic;
using System.IO;
using L = lgpl::iTextSharp.text;
using LP = lgpl::iTextSharp.text.pdf;

namespace iTextSharp.text
{
    public class Rectangle
    {
        internal readonly L.Rectangle Inner;

        internal Rectangle(L.Rectangle inner)
        {
            Inner = inner;
        }

        public Rectangle(float llx, float lly, float urx, float ury) : this(new L.Rectangle(llx, lly, urx, ury))
        {
        }

        public float Right => Inner.Right;
        public float Top => Inner.Top;
    }

    public class Image
    {
        internal readonly L.Image Inner;

        private Image(L.Image inner)
        {
            Inner = inner;
        }

        /// <summary>PNG, JPEG, GIF, BMP, WMF or JPEG 2000 bytes.</summary>
        public static Image GetInstance(byte[] imgb) => new Image(L.Image.GetInstance(imgb));

        public float Width => Inner.Width;
        public float Height => Inner.Height;
    }
}

namespace iTextSharp.text.pdf
{
    public class PdfReader : IDisposable
    {
        internal readonly LP.PdfReader Inner;

        public PdfReader(byte[] pdfIn)
        {
            Inner = new LP.PdfReader(pdfIn);
        }

        public int NumberOfPages => Inner.NumberOfPages;
        public AcroFields AcroFields => new AcroFields(Inner.AcroFields);

        /// <summary>The page's media box; pages count from 1.</summary>
        public Rectangle GetPageSize(int index) => new Rectangle(Inner.GetPageSize(index));

        public void Close() => Inner.Close();
        public void Dispose() => Inner.Dispose();
    }

    public class AcroFields
    {
        private readonly LP.AcroFields _inner;

        internal AcroFields(LP.AcroFields inner)
        {
            _inner = inner;
        }

        public IList<string> GetSignatureNames() => _inner.GetSignatureNames();

        /// <summary>Null when no signature has that name.</summary>
        public PdfDictionary GetSignatureDictionary(string name) => PdfDictionary.Wrap(_inner.GetSignatureDictionary(name));

        /// <summary>Reads the signature's CMS; throws when it cannot be read.</summary>
        public security.PdfPKCS7 VerifySignature(string name) => new security.PdfPKCS7(_inner.VerifySignature(name));
    }

    public class PdfName
    {
        internal readonly LP.PdfName Inner;

        private PdfName(LP.PdfName inner)
        {
            Inner = inner;
        }

        public static readonly PdfName CONTENTS = new PdfName(LP.PdfName.Contents);
    }

    public class PdfDictionary
    {
        private readonly LP.PdfDictionary _inner;

        private PdfDictionary(LP.PdfDictionary inner)
        {
            _inner = inner;
        }

        internal static PdfDictionary Wrap(LP.PdfDictionary inner) => inner == null ? null : new PdfDictionary(inner);

        /// <summary>Null when the key is missing or its value is not a string.</summary>
        public PdfString GetAsString(PdfName key) => PdfString.Wrap(_inner.GetAsString(key.Inner));
    }

    public class PdfString
    {
        private readonly LP.PdfString _inner;

        private PdfString(LP.PdfString inner)
        {
            _inner = inner;
        }

        internal static PdfString Wrap(LP.PdfString inner) => inner == null ? null : new PdfString(inner);

        public byte[] GetOriginalBytes() => _inner.GetOriginalBytes();
    }

    public class PdfWriter
    {
        internal readonly LP.PdfWriter Inner;

        internal PdfWriter(LP.PdfWriter inner)
        {
            Inner = inner;
        }
    }

    public class PdfFileSpecification
    {
        internal readonly LP.PdfFileSpecification Inner;

        private PdfFileSpecification(LP.PdfFileSpecification inner)
        {
            Inner = inner;
        }

        /// <summary>
        /// Embeds fileStore in the document under the name fileDisplay; filePath is read only when
        /// fileStore is null, so it may be null otherwise (the package refuses a null one).
        /// </summary>
        public static PdfFileSpecification FileEmbedded(PdfWriter writer, string filePath, string fileDisplay, byte[] fileStore)
            => new PdfFileSpecification(LP.PdfFileSpecification.FileEmbedded(writer.Inner, filePath ?? "", fileDisplay, fileStore));
    }

    public class PdfSignatureAppearance
    {
        internal readonly LP.PdfSignatureAppearance Inner;

        internal PdfSignatureAppearance(LP.PdfSignatureAppearance inner)
        {
            Inner = inner;
        }

        public Image Image { set => Inner.Image = value?.Inner; }
        public string Reason { set => Inner.Reason = value; }
        public string Location { set => Inner.Location = value; }

        /// <summary>A visible signature in pageRect on the page; a null field name makes a new field.</summary>
        public void SetVisibleSignature(Rectangle pageRect, int page, string fieldName) => Inner.SetVisibleSignature(pageRect.Inner, page, fieldName);
    }

    public class PdfStamper : IDisposable
    {
        private readonly LP.PdfStamper _inner;

        private PdfStamper(LP.PdfStamper inner)
        {
            _inner = inner;
        }

        public PdfStamper(PdfReader reader, Stream os) : this(new LP.PdfStamper(reader.Inner, os))
        {
        }

        /// <summary>
        /// A stamper that writes a signature; with append the original bytes stay untouched. Its appearance
        /// has no validity layers, as in iText 5.
        /// </summary>
        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion, string tempFile, bool append)
        {
            LP.PdfStamper stamper = LP.PdfStamper.CreateSignature(reader.Inner, os, pdfVersion, tempFile, append);
            stamper.SignatureAppearance.Acro6Layers = true;
            return new PdfStamper(stamper);
        }

        public PdfSignatureAppearance SignatureAppearance => new PdfSignatureAppearance(_inner.SignatureAppearance);
        public PdfWriter Writer => new PdfWriter(_inner.Writer);

        /// <summary>
        /// Entries of the Info dictionary; a null value removes the entry. The package writes its own name
        /// as the Producer, after the document's own one, so a requested Producer is made the document's.
        /// </summary>
        public Dictionary<string, string> MoreInfo
        {
            set
            {
                _inner.MoreInfo = new lgpl::System.util.NullValueDictionary<string, string>(value);
                if (value.TryGetValue("Producer", out string producer) && producer != null)
                {
                    LP.PdfDictionary trailer = _inner.Reader.Trailer;
                    if (trailer.GetAsDict(LP.PdfName.Info) == null)
                        trailer.Put(LP.PdfName.Info, new LP.PdfDictionary());
                    trailer.GetAsDict(LP.PdfName.Info).Put(LP.PdfName.Producer, new LP.PdfString(producer));
                }
            }
        }

        public byte[] XmpMetadata { set => _inner.XmpMetadata = value; }

        public void AddFileAttachment(string description, PdfFileSpecification fs) => _inner.AddFileAttachment(description, fs.Inner);

        public void Dispose() => _inner.Dispose();
    }
}
