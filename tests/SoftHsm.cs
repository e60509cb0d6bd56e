using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using BraleTro;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A SoftHSM token of its own, holding an RSA key with a certificate (CN=Test Signer) issued by
    /// a test CA; every token lives under one temporary SOFTHSM2_CONF for the whole run.
    /// </summary>
    public class SoftHsm
    {
        public const string Library = "/usr/lib/softhsm/libsofthsm2.so";
        public const string UserPin = "123456";
        public const string SoPin = "87654321";
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "brt-" + Guid.NewGuid().ToString("N"));

        public readonly string Folder;
        public readonly string Serial;
        public readonly X509Certificate2 Cert;

        static SoftHsm()
        {
            Directory.CreateDirectory(Path.Combine(Root, "tokens"));
            File.WriteAllText(Path.Combine(Root, "softhsm2.conf"), "directories.tokendir = " + Root + "/tokens\nobjectstore.backend = file\n");
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(Root, "softhsm2.conf"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        }

        public SoftHsm()
        {
            string label = Guid.NewGuid().ToString("N").Substring(0, 12);
            Folder = Path.Combine(Root, label);
            Directory.CreateDirectory(Folder);
            Run("softhsm2-util", "--init-token --free --label " + label + " --so-pin " + SoPin + " --pin " + UserPin);
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -subj /CN=TestCA -days 30");
            // Mono's certificate store drops the private key of a PFX whose private exponent is
            // under 256 bytes in DER, as about one OpenSSL key in ten is; SignCms reads the key from
            // there, so such a key is made again. Byte 274 of the RSAPrivateKey is that length's
            // first byte: 0x82 (two length bytes follow) for 256 and over.
            do
            {
                Run("openssl", "req -newkey rsa:2048 -nodes -keyout key.pem -out req.pem -subj \"/CN=Test Signer/O=Test\"");
                Run("openssl", "rsa -in key.pem -traditional -outform DER -out key.der");
            }
            while (File.ReadAllBytes(Path.Combine(Folder, "key.der"))[274] != 0x82);
            Run("openssl", "x509 -req -in req.pem -CA ca.pem -CAkey ca.key -CAcreateserial -days 30 -out cert.pem");
            Run("openssl", "x509 -in cert.pem -outform DER -out cert.der");
            Run("softhsm2-util", "--import key.pem --token " + label + " --label key --id 01 --pin " + UserPin);
            Cert = new X509Certificate2(Path.Combine(Folder, "cert.der"));

            Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
            using (IPkcs11Library library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, Library, AppType.SingleThreaded))
            {
                ISlot slot = library.GetSlotList(SlotsType.WithTokenPresent).First(s => s.GetTokenInfo().Label.Trim() == label);
                Serial = slot.GetTokenInfo().SerialNumber.Trim();
                using (ISession session = slot.OpenSession(SessionType.ReadWrite))
                {
                    session.Login(CKU.CKU_USER, UserPin);
                    var attribute = factories.ObjectAttributeFactory;
                    session.CreateObject(new List<IObjectAttribute>()
                    {
                        attribute.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE), attribute.Create(CKA.CKA_TOKEN, true),
                        attribute.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509), attribute.Create(CKA.CKA_ID, new byte[] { 1 }),
                        attribute.Create(CKA.CKA_SUBJECT, Cert.SubjectName.RawData), attribute.Create(CKA.CKA_VALUE, Cert.RawData)
                    });
                }
            }
        }

        public string CertBase64 { get { return Convert.ToBase64String(Cert.RawData); } }

        public string Run(string file, string arguments)
        {
            return Run(Folder, file, arguments);
        }

        /// <summary>Runs a tool in the folder and returns its standard output; fails on a non-zero exit.</summary>
        public static string Run(string folder, string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(info))
            {
                Task<string> error = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, file + " " + arguments + ": " + error.Result);
                return output;
            }
        }

        /// <summary>Passes the licence gate as a licensed page would, then calls Handle.</summary>
        public static JObject Handle(int functionID, params string[] args)
        {
            CamsHandle.IsLicenseChecked = true;
            CamsHandle.domain = "*";
            string answer = CamsHandle.Handle(new JObject() { { "functionID", functionID }, { "args", new JArray(args) }, { "funcCallback", "cb" } }.ToString());
            Assert.EndsWith("*cb", answer);
            return JObject.Parse(answer.Substring(0, answer.Length - 3));
        }

        /// <summary>
        /// Waits for a window whose title matches, on the Xvfb display, types the text into it and
        /// presses the key (Return confirms, Escape cancels).
        /// </summary>
        private static readonly HashSet<string> Answered = new HashSet<string>();

        public static Task Answer(string title, string text, string key = "Return")
        {
            // A prompt answered before may be gone by now, its id taken by the one to come: another
            // process (the token manager, then this one) reconnects under the same X client ids.
            Answered.IntersectWith(Visible(title));
            return Task.Run(() =>
            {
                // A closed prompt of this process stays on the screen (it is not disposed), while the
                // id of one that is gone may come back for the next prompt.
                string window = null;
                for (int i = 0; i < 150 && window == null; i++)
                {
                    Thread.Sleep(200);
                    string[] visible = Visible(title);
                    Answered.IntersectWith(visible);
                    window = visible.FirstOrDefault(w => !Answered.Contains(w));
                }
                Answered.Add(window);
                Xdotool("windowfocus --sync " + window + (text.Length > 0 ? " type " + text : ""));
                // Keys typed just before Enter may not have reached the box yet.
                Thread.Sleep(500);
                Xdotool("key " + key);
            });
        }

        private static string[] Visible(string title)
        {
            return Xdotool("search --onlyvisible --name \"" + title + "\"").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string Xdotool(string arguments)
        {
            var info = new ProcessStartInfo("timeout", "30 xdotool " + arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(info))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output.Trim();
            }
        }
    }
}
