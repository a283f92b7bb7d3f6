/*
 * Checks that AttachmentHandler.AddAttachments embeds files into an unsigned PDF. It also checks
 * that the method hands back the very same array when it gets no items or an already signed PDF.
 * Attachments reads embedded files back through the lgpl-aliased iTextSharp reader. Items is the
 * shared pair of files that SignerTests also embeds while signing.
 */
extern alias lgpl;
using GARRETRA.RemoteSign.Signatures;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;
using LP = lgpl::iTextSharp.text.pdf;

namespace GARRETRA.RemoteSign.Tests
{
    public class AttachmentTests : WorkingDirectoryTest
    {
        /// <summary>The embedded files' names and contents, read from the document's name tree.</summary>
        public static Dictionary<string, string> Attachments(byte[] pdf)
        {
            Dictionary<string, string> files = new Dictionary<string, string>();
            // Each null-conditional step yields null when the catalog lacks a Names or
            // EmbeddedFiles entry, so a PDF without attachments gives an empty dictionary instead
            // of throwing. Only this flat Names array is read.
            LP.PdfArray names = new LP.PdfReader(pdf).Catalog.GetAsDict(LP.PdfName.Names)?.GetAsDict(LP.PdfName.Embeddedfiles)?.GetAsArray(LP.PdfName.Names);
            // The name tree's Names array alternates key and file specification, so the step is 2
            // and the spec sits at i + 1. For example, two files give Size 4, with specs at 1 and
            // 3.
            for (int i = 0; names != null && i < names.Size; i += 2)
            {
                LP.PdfDictionary spec = names.GetAsDict(i + 1);
                byte[] content = LP.PdfReader.GetStreamBytes((LP.PrStream)LP.PdfReader.GetPdfObject(spec.GetAsDict(LP.PdfName.EF).Get(LP.PdfName.F)));
                // Keyed by the spec's own F string, not the name-tree key, and decoded as UTF-8; a
                // repeated name keeps the last content.
                files[spec.GetAsString(LP.PdfName.F).ToUnicodeString()] = Encoding.UTF8.GetString(content);
            }
            return files;
        }

        /// <summary>
        /// An expression-bodied property, so each read builds new items, and a test that changes
        /// them cannot affect another.
        /// </summary>
        public static AttachmentItem[] Items => new[]
        {
            new AttachmentItem { Name = "invoice.xml", Description = "Invoice", Content = Encoding.UTF8.GetBytes("<invoice>42</invoice>") },
            new AttachmentItem { Name = "notes.txt", Description = "Notes", Content = Encoding.UTF8.GetBytes("paid") }
        };

        [Fact]
        public void UnsignedPdfGetsAttachments_SignedOrWithoutAttachmentsComesBackAsIs()
        {
            byte[] unsigned = Pdfs.Make(1);

            Assert.Equal(new Dictionary<string, string> { ["invoice.xml"] = "<invoice>42</invoice>", ["notes.txt"] = "paid" },
                Attachments(AttachmentHandler.AddAttachments(unsigned, Items)));
            // Assert.Same checks reference identity: with null items the input array itself must
            // come back, not a copy.
            Assert.Same(unsigned, AttachmentHandler.AddAttachments(unsigned, null));

            X509Certificate2 certificate = Pdfs.StoreCertificate(Dir, "Attachment Signer");
            byte[] signed = new Signer(SignerTests.Request(unsigned, certificate)).SignPdf();
            // Once the PDF carries a signature, adding files is skipped and the signed bytes are
            // returned untouched, so the signature stays valid.
            Assert.Same(signed, AttachmentHandler.AddAttachments(signed, Items));
        }
    }
}
