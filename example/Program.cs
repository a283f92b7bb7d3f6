/*
 * Runs one of three demonstrations, chosen by the first command-line argument. The first saves
 * connection settings, general settings and log messages, loads them back and prints them, then
 * exports the log. The second signs a PDF remotely, optionally with a signature image, a timestamp
 * server and attachments. The third signs a file's bytes on a PKCS#11 token and verifies the
 * signature with BouncyCastle. TakeOption strips named options from the sign arguments, so
 * whatever remains is taken as attachment paths.
 */
using GARRETRA.RemoteSign.Signatures;
using GARRETRA.RemoteSign.Utils;
using GARRETRA.RemoteSign.Utils.Settings;
using Net.Pkcs11Interop.Common;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace GARRETRA.RemoteSign.Example
{
    /// <summary>
    /// The libraries' short start: each run takes its input from the command line and prints what each
    /// job returned.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // An empty argument array yields null, which matches no case and falls through to the
            // usage text, as does a known command with too few arguments, or a token command
            // without exactly four values.
            switch (args.FirstOrDefault())
            {
                case "log" when args.Length >= 4:
                    RunLog(args[1], args[2], args.Skip(3));
                    return 0;
                case "sign" when args.Length >= 4:
                    RunSign(args[1], args[2], args[3], args.Skip(4).ToList());
                    return 0;
                case "token" when args.Length == 5:
                    return RunToken(args[1], args[2], args[3], args[4]);
            }
            Console.Error.WriteLine("usage: Example.exe log URL LOGIN MESSAGE...");
            Console.Error.WriteLine("       Example.exe sign INPUT.pdf OUTPUT.pdf CERTIFICATE.cer [--image FILE] [--tsa URL] [ATTACHMENT...]");
            Console.Error.WriteLine("       Example.exe token TOKEN-FOLDER CERTIFICATE.cer PIN INPUT");
            // Exit code 2 marks wrong usage, apart from the 1 that RunToken returns when the token
            // refuses.
            return 2;
        }

        private static void RunLog(string url, string login, IEnumerable<string> messages)
        {
            // The values printed below are those loaded back from storage after this save, not the
            // arguments themselves.
            ConnectionSettings.SaveSettings(new List<ConnectionSettings.ConnectionItem> { new ConnectionSettings.ConnectionItem { Id = 1, URL = url, LoginName = login } });
            GeneralSettings.SaveSettings(new GeneralSettings.GeneralSettingsItem { EnableUpdate = true, UpdateDays = 7 });
            // Each message becomes one log item stamped with the current local time as
            // year-month-day and 24-hour time.
            Log.SaveLog(messages.Select(m => new Log.LogItem(m, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))).ToList());

            foreach (ConnectionSettings.ConnectionItem connection in ConnectionSettings.LoadSettings())
                Console.WriteLine($"connection {connection.Id}: {connection.URL} as {connection.LoginName}");
            GeneralSettings.GeneralSettingsItem settings = GeneralSettings.LoadSettings();
            Console.WriteLine($"general settings: EnableUpdate={settings.EnableUpdate}, UpdateDays={settings.UpdateDays}");
            List<Log.LogItem> items = Log.LoadLog();
            foreach (Log.LogItem item in items)
                Console.WriteLine($"log: {item.Date} {item.Message}");

            // The handlers are attached before Export so that its events are printed; it exports
            // the items just loaded.
            Log log = new Log();
            log.OnItemExported += (s, e) => Console.WriteLine("exported an item");
            log.OnExportFinished += (s, e) => Console.WriteLine("export finished");
            log.OnErrorOccured += (s, e) => Console.WriteLine("export failed: " + e);
            log.Export(items);
        }

        /// <summary>
        /// Signs with the certificate of the user's store that has the given certificate's serial number,
        /// with the image at the last page's bottom right, 20 points in.
        /// </summary>
        private static void RunSign(string input, string output, string certificate, List<string> options)
        {
            RemoteSignatureRequest request = new RemoteSignatureRequest
            {
                FileContent = File.ReadAllBytes(input),
                Type = (byte)SignatureTypes.Remote,
                Certificate = Convert.ToBase64String(File.ReadAllBytes(certificate)),
                Reason = "Example signature",
                Location = "Budapest",
                Author = Environment.UserName,
                Title = Path.GetFileNameWithoutExtension(input),
                Subject = "Signed by the example",
                Keywords = "example signature",
                Producer = "GARRETRA example",
                Creator = "GARRETRA example"
            };
            // Both TakeOption calls must run before the attachments are built, since every option
            // left in the list is read as a file. For example, "--tsa URL a.txt" sets TimestampUrl
            // and leaves one attachment, a.txt.
            string image = TakeOption(options, "--image");
            if (image != null)
            {
                request.SignatureImage = Convert.ToBase64String(File.ReadAllBytes(image));
                request.SignatureImagePage = (byte)SignatureImagePageValues.Last;
                request.SignatureImageX = (byte)SignatureImageXValues.Right;
                // The page, position and offsets are set only when an image is given; without
                // --image no image field is touched.
                request.SignatureImageOffsetX = request.SignatureImageOffsetY = 20;
            }
            // This is null without --tsa, and the final message then leaves out "timestamped".
            request.TimestampUrl = TakeOption(options, "--tsa");
            request.Attachments = options.Select(file => new AttachmentItem { Name = Path.GetFileName(file), Description = Path.GetFileName(file), Content = File.ReadAllBytes(file) }).ToArray();

            File.WriteAllBytes(output, new Signer(request).SignPdf());
            Console.WriteLine($"signed {input} into {output} with {request.Attachments.Length} attachment(s)" + (request.TimestampUrl != null ? ", timestamped" : ""));
        }

        /// <summary>
        /// Signs the input's bytes on the PKCS#11 token whose library is TOKEN-FOLDER\System32\eTPKCS11.dll, and
        /// checks the signature with the certificate.
        /// </summary>
        private static int RunToken(string folder, string certificate, string pin, string input)
        {
            // Both variables are set before the signature is created, so the token library is
            // found under the folder, as the summary says, and the softhsm2.conf variable names
            // the folder's copy.
            Environment.SetEnvironmentVariable("windir", folder);
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(folder, "softhsm2.conf"));
            X509Certificate2 tokenCertificate = new X509Certificate2(certificate);
            byte[] data = File.ReadAllBytes(input);
            try
            {
                using (ISignature signature = SignatureFactory.Create(SignatureTypes.Pkcs11Native, tokenCertificate, pin))
                {
                    byte[] value = signature.Sign(data);
                    // The name is built from the token's own algorithms, for example SHA256 and
                    // RSA give SHA256withRSA, so verification uses what the signing used.
                    ISigner verifier = SignerUtilities.GetSigner(signature.GetHashAlgorithm() + "with" + signature.GetEncryptionAlgorithm());
                    // Passing false sets the verifier up to check with the certificate's public
                    // key; it is then fed the same bytes that were signed.
                    verifier.Init(false, DotNetUtilities.FromX509Certificate(tokenCertificate).GetPublicKey());
                    verifier.BlockUpdate(data, 0, data.Length);
                    Console.WriteLine($"signed {input} on the token with {signature.GetHashAlgorithm()}with{signature.GetEncryptionAlgorithm()}: " +
                        (verifier.VerifySignature(value) ? "the signature verifies" : "the signature does NOT verify"));
                    // The exit code is 0 whether or not the signature verifies; the outcome is
                    // only printed.
                    return 0;
                }
            }
            catch (Pkcs11Exception e)
            {
                // Only PKCS#11 errors are caught here; any other exception leaves Main.
                Console.WriteLine("the token refused: " + e.Message);
                return 1;
            }
        }

        /// <summary>Removes "name VALUE" from the options and returns VALUE; null when it is not there.</summary>
        private static string TakeOption(List<string> options, string name)
        {
            // Only the first occurrence is taken. If the name is the last element, options[index +
            // 1] throws ArgumentOutOfRangeException. For example, ["a.txt", "--image", "sig.png"]
            // returns "sig.png" and leaves ["a.txt"].
            int index = options.IndexOf(name);
            if (index < 0)
                return null;
            string value = options[index + 1];
            options.RemoveRange(index, 2);
            return value;
        }
    }
}
