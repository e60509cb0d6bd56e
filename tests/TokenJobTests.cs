/*
 * Calls CamsHandle's token functions against the SoftHSM fixture token and checks their output
 * with .NET cryptography and iTextSharp: 1 signs a hash, 6 lists certificates, 14 checks a login,
 * 15 signs XML, 16 and 18 sign PDFs, and 0 signs with a key from the certificate store. For calls
 * that open a PIN prompt, SoftHsm.Answer is started first and types into the window once it
 * appears; its task is awaited after Handle returns. All tests of the class share one fixture
 * token.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class TokenJobTests : IClassFixture<SoftHsm>
    {
        /// <summary>
        /// Title patterns for SoftHsm.Answer: the PIN prompt, and the warning that SignPdfV2
        /// dismisses after a wrong PIN.
        /// </summary>
        internal const string PinDialog = "^Nh.*PIN$";
        internal const string Warning = "^C.*nh b.*o!?$";
        private readonly SoftHsm hsm;

        public TokenJobTests(SoftHsm hsm)
        {
            this.hsm = hsm;
        }

        /// <summary>
        /// The fixture certificate's public key, which verifies signatures made with the private
        /// key on the token.
        /// </summary>
        private RSA PublicKey { get { return (RSA)hsm.Cert.PublicKey.Key; } }

        private static byte[] NewPdf()
        {
            // The document writes a one-paragraph PDF into the stream; the bytes are complete only
            // after Close.
            MemoryStream output = new MemoryStream();
            Document document = new Document();
            PdfWriter.GetInstance(document, output);
            document.Open();
            document.Add(new Paragraph("Hop dong"));
            document.Close();
            return output.ToArray();
        }

        /// <summary>Checks that the PDF carries one signature over the whole file, made by the test key.</summary>
        private void AssertSignedPdf(JObject answer)
        {
            Assert.Equal(1, (int)answer["code"]);
            AcroFields fields = new PdfReader(Convert.FromBase64String((string)answer["data"])).AcroFields;
            // Single fails the test when the PDF carries no signature or more than one.
            string name = fields.GetSignatureNames().Single();
            PdfPkcs7 pkcs7 = fields.VerifySignature(name);
            Assert.True(pkcs7.Verify());
            // This rules out bytes appended after the signed revision.
            Assert.True(fields.SignatureCoversWholeDocument(name));
            Assert.Equal(hsm.Cert.RawData, pkcs7.SigningCertificate.GetEncoded());
        }

        [Fact]
        public void SignHashSignsTheDigestWithTheTokenKey()
        {
            byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("data"));
            // BitConverter separates bytes with dashes, so {0x3A, 0x6E} becomes "3A-6E" and then
            // "3A6E", the form function 1 takes.
            string hex = BitConverter.ToString(hash).Replace("-", "");
            JObject answer = SoftHsm.Handle(1, SoftHsm.Library, SoftHsm.UserPin, hsm.CertBase64, hex);
            Assert.Equal(1, (int)answer["code"]);
            // The digest is checked as SHA-256 with PKCS#1 v1.5 padding against the fixture
            // certificate's key.
            Assert.True(PublicKey.VerifyHash(hash, Convert.FromBase64String((string)answer["data"]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

            // A wrong PIN gives -1, with the PKCS#11 return code named in desc.
            answer = SoftHsm.Handle(1, SoftHsm.Library, "000000", hsm.CertBase64, hex);
            Assert.Equal(-1, (int)answer["code"]);
            Assert.Contains("CKR_PIN_INCORRECT", (string)answer["desc"]);
        }

        [Fact]
        public void GetCertInfoListsTheTokenCertificate()
        {
            JObject answer = SoftHsm.Handle(6, SoftHsm.Library, hsm.Serial);
            Assert.Equal(1, (int)answer["code"]);
            // data is a JSON string holding an array, and Single requires exactly one certificate
            // on the token.
            JObject cert = (JObject)JArray.Parse((string)answer["data"]).Single();
            Assert.Equal(hsm.Cert.GetSerialNumberString(), (string)cert["serialNumber"]);
            Assert.Equal("Test Signer", (string)cert["subjectCN"]);
            Assert.Equal("TestCA", (string)cert["issuerCN"]);
            Assert.Equal(hsm.CertBase64, (string)cert["certBase64"]);

            // A serial that no token has finds nothing; that is still status 1.
            Assert.Equal("{\"code\":1,\"data\":\"\"}", SoftHsm.Handle(6, SoftHsm.Library, "0000000000000000").ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void CheckLoginTellsTheRightPinFromTheWrongOne()
        {
            Assert.Equal(1, (int)SoftHsm.Handle(14, SoftHsm.Library, hsm.Serial, SoftHsm.UserPin, "1")["code"]);
            Assert.Equal(1, (int)SoftHsm.Handle(14, SoftHsm.Library, hsm.Serial, SoftHsm.SoPin, "0")["code"]);
            Assert.Equal(-1, (int)SoftHsm.Handle(14, SoftHsm.Library, hsm.Serial, SoftHsm.SoPin, "1")["code"]);
            // No token with that serial.
            Assert.Equal(-1, (int)SoftHsm.Handle(14, SoftHsm.Library, "0000000000000000", SoftHsm.UserPin, "1")["code"]);
            // A library outside the system folder is refused before it is loaded.
            Assert.Equal("Invalid PKCS#11 library: /tmp/../etc/libsofthsm2.so", (string)SoftHsm.Handle(14, "/tmp/../etc/libsofthsm2.so", hsm.Serial, SoftHsm.UserPin, "1")["desc"]);
        }

        [Fact]
        public void MissingArgumentsGiveStatusZero()
        {
            // Each of these functions, called with no arguments at all, answers 0; functions 2, 3
            // and 4 are not in the list.
            foreach (int function in new[] { 0, 1, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18 })
            {
                Assert.Equal(0, (int)SoftHsm.Handle(function)["code"]);
            }
            // Present but empty, and a PIN type that is not a number.
            Assert.Equal(0, (int)SoftHsm.Handle(14, SoftHsm.Library, "", SoftHsm.UserPin, "1")["code"]);
            Assert.Equal(0, (int)SoftHsm.Handle(14, SoftHsm.Library, hsm.Serial, SoftHsm.UserPin, "user")["code"]);
        }

        [Fact]
        public void SignXmlAddsAnEnvelopedSignatureThatVerifies()
        {
            string xml = Convert.ToBase64String(Encoding.UTF8.GetBytes("<HoaDon><Tien>100</Tien></HoaDon>"));
            JObject answer = SoftHsm.Handle(15, SoftHsm.Library, SoftHsm.UserPin, hsm.CertBase64, xml);
            Assert.Equal(1, (int)answer["code"]);

            // PreserveWhitespace keeps the text exactly as signed, so canonicalization sees the
            // same bytes the signer hashed.
            XmlDocument doc = new XmlDocument() { PreserveWhitespace = true };
            doc.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String((string)answer["data"])));
            SignedXml signed = new SignedXml(doc);
            signed.LoadXml((XmlElement)doc.GetElementsByTagName("Signature")[0]);
            Assert.Equal(SignedXml.XmlDsigRSASHA256Url, signed.SignatureMethod);
            // Passing true checks the signature value only and builds no chain to the test CA.
            Assert.True(signed.CheckSignature(hsm.Cert, true));
            Assert.Equal(hsm.CertBase64, doc.GetElementsByTagName("X509Certificate")[0].InnerText);
        }

        [Fact]
        public void SignPdfAsksThePinAndSigns()
        {
            string pdf = Convert.ToBase64String(NewPdf());
            Task typing = SoftHsm.Answer(PinDialog, SoftHsm.UserPin);
            // The first call passes two more arguments than the later ones; with the right PIN
            // typed, the PDF must come back signed.
            JObject answer = SoftHsm.Handle(16, SoftHsm.Library, hsm.Serial, hsm.Cert.GetSerialNumberString(), pdf, "1,36,36,236,96", "10");
            // Each prompt task is awaited before the next Answer starts, since all of them share
            // SoftHsm's record of windows already answered.
            typing.Wait();
            AssertSignedPdf(answer);

            typing = SoftHsm.Answer(PinDialog, "000000");
            // A wrong PIN typed into the prompt gives code 2, and Escape on an empty box gives 3.
            Assert.Equal(2, (int)SoftHsm.Handle(16, SoftHsm.Library, hsm.Serial, hsm.Cert.GetSerialNumberString(), pdf)["code"]);
            typing.Wait();

            typing = SoftHsm.Answer(PinDialog, "", "Escape");
            Assert.Equal(3, (int)SoftHsm.Handle(16, SoftHsm.Library, hsm.Serial, hsm.Cert.GetSerialNumberString(), pdf)["code"]);
            typing.Wait();
        }

        [Fact]
        public void SignPdfV2CountsAWrongPinThenSignsWithTheBundleCertificate()
        {
            // crl2pkcs7 with -nocrl writes a certificates-only PKCS#7 bundle in PEM, holding the
            // CA and the signer certificate, which is passed as text.
            hsm.Run("openssl", "crl2pkcs7 -nocrl -certfile ca.pem -certfile cert.pem -out bundle.p7b");
            string bundle = File.ReadAllText(Path.Combine(hsm.Folder, "bundle.p7b"));

            // The prompts come one after another: a wrong PIN, the warning it raises dismissed
            // with Return and no text, then the right PIN; each Answer waits for its own window.
            Task typing = Task.Run(() =>
            {
                SoftHsm.Answer(PinDialog, "000000").Wait();
                SoftHsm.Answer(Warning, "").Wait();
                SoftHsm.Answer(PinDialog, SoftHsm.UserPin).Wait();
            });
            JObject answer = SoftHsm.Handle(18, SoftHsm.Library, hsm.Serial, bundle, Convert.ToBase64String(NewPdf()));
            typing.Wait();
            AssertSignedPdf(answer);
        }

        [Fact]
        public void SignCmsSignsWithTheStoreKeyOfTheCertificate()
        {
            // The signer's key and certificate go into Mono's My store through a PFX, since
            // function 0 takes its key from the store and not from the token.
            hsm.Run("openssl", "pkcs12 -export -in cert.pem -inkey key.pem -out signer.pfx -passout pass:pw -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
            hsm.Run("certmgr", "-add -c -p pw My signer.pfx");
            byte[] data = Encoding.UTF8.GetBytes("noi dung");

            JObject answer = SoftHsm.Handle(0, Convert.ToBase64String(data), hsm.CertBase64);
            Assert.Equal(1, (int)answer["code"]);
            // Function 0's signature verifies with SHA-1 and PKCS#1 over the data itself, not over
            // a digest passed in.
            Assert.True(PublicKey.VerifyData(data, Convert.FromBase64String((string)answer["data"]), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));

            // A Base64 value that does not decode to a certificate gives code 5.
            Assert.Equal(5, (int)SoftHsm.Handle(0, Convert.ToBase64String(data), "bm90IGEgY2VydA==")["code"]);
        }
    }
}
