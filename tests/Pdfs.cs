/*
 * Builds test inputs without touching the code under test. Make writes a minimal PDF by hand.
 * StoreCertificate creates a self-signed RSA certificate with openssl and imports it through
 * Mono's certmgr, and Run drives those external tools. StoreCertificate leaves key.pem, cert.pem,
 * key.pfx and cert.cer in the given directory, and later tests read them again, such as key.pem
 * for signing a CRL.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace GARRETRA.RemoteSign.Tests
{
    /// <summary>Makes the tests' PDFs and certificates.</summary>
    public static class Pdfs
    {
        /// <summary>A PDF of blank A4 pages.</summary>
        public static byte[] Make(int pages)
        {
            // Object 1 is the catalog and object 2 the page tree. The tree stays empty until the
            // page numbers are known, and page objects follow as 3, 4 and so on.
            List<string> objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "" };
            List<string> kids = new List<string>();
            for (int page = 0; page < pages; page++)
            {
                // Object numbers are 1-based, so the page about to be added at index Count gets
                // number Count + 1. For two pages the kids are 3 0 R and 4 0 R.
                kids.Add((objects.Count + 1) + " 0 R");
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] >>");
            }
            objects[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids)}] /Count {pages} >>";

            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                // The builder holds only ASCII, so its character length equals the byte offset
                // that the cross-reference table needs.
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            int xref = pdf.Length;
            // The table has one more entry than there are objects: entry 0 is the free head, then
            // each offset follows as a ten-digit field. Every line is exactly twenty bytes,
            // including its trailing space.
            pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            offsets.ForEach(offset => pdf.Append($"{offset:D10} 00000 n \n"));
            pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        /// <summary>
        /// A new self-signed RSA certificate, put with its key into the user's store (with Mono's
        /// certmgr, which keeps the key where X509Store.Add does not).
        /// </summary>
        public static X509Certificate2 StoreCertificate(string dir, string subject, string extensions = "")
        {
            // Each pass rebuilds the certificate from scratch. The fifth pass returns whatever it
            // got, so the loop always ends.
            for (int attempt = 1; ; attempt++)
            {
                Run(dir, "openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 30 -sha256 -subj \"/CN={subject}\" {extensions}");
                // The PKCS#12 encryption and MAC algorithms are set explicitly rather than left to
                // openssl's defaults, and the password matches the one passed to certmgr.
                Run(dir, "openssl", "pkcs12 -export -in cert.pem -inkey key.pem -out key.pfx -passout pass:pw -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
                Run(dir, "openssl", "x509 -in cert.pem -outform DER -out cert.cer");
                Run(dir, "certmgr", "-importKey -c -p pw My key.pfx");
                Run(dir, "certmgr", "-add -c My cert.cer");
                // Loaded from the DER file, this object carries no private key; the key is reached
                // only through the store.
                X509Certificate2 certificate = new X509Certificate2(Path.Combine(dir, "cert.cer"));
                // Mono's store now and then does not take a key (seen about once in fifty): make another.
                using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadOnly);
                    // Looks up the stored copy by serial number, since only that copy can have the
                    // imported key linked to it.
                    if (store.Certificates.Find(X509FindType.FindBySerialNumber, certificate.SerialNumber, false)[0].HasPrivateKey || attempt == 5)
                        return certificate;
                }
            }
        }

        public static void Run(string dir, string program, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, arguments)
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true
            };
            using (Process process = Process.Start(start))
            {
                // Closing standard input lets a tool that prompts for input see end of file
                // instead of waiting.
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                // Both output streams are kept, so the exception shows the tool's own messages.
                if (process.ExitCode != 0)
                    throw new InvalidOperationException($"{program} {arguments} failed: {output}");
            }
        }
    }
}
