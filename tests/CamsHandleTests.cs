/*
 * Drives CamsHandle.Handle with raw JSON text and checks the exact string it returns: a JSON
 * status, an asterisk, then the callback name, or getLastError when the request could not be read.
 * The tests set the static licence state (IsLicenseChecked and domain) themselves, so they depend
 * on the assembly-wide setting in SoftHsm.cs that turns off parallel test runs. The last test
 * builds and signs a licence with a certificate it makes on the spot.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using BraleTro;
using Xunit;

namespace Tests
{
    public class CamsHandleTests
    {
        [Fact]
        public void UnparsableRequestsAnswerGetLastError()
        {
            // Text that is not JSON names no callback, so the answer is addressed to getLastError
            // instead.
            Assert.Equal("{\"code\":-1,\"desc\":\"Can not parse json\"}*getLastError", CamsHandle.Handle("not json"));
            // functionID is read, then the missing args throw before the callback is reached.
            Assert.Equal("{\"code\":-1,\"desc\":\"Can not parse json\"}*getLastError", CamsHandle.Handle("{\"functionID\": 4, \"funcCallback\": \"cb\"}"));
        }

        [Fact]
        public void WithoutALicenceOnlyTwoToFourRun()
        {
            // A cleared flag plus a domain puts Handle in the unlicensed state: function 14 is
            // refused with the domain named, while 3 answers "1" and 4 answers a version string.
            CamsHandle.IsLicenseChecked = false;
            CamsHandle.domain = "example.com";
            Assert.Equal("{\"code\":-1,\"desc\":\"License not set for: example.com\"}*cb", CamsHandle.Handle("{\"functionID\": 14, \"args\": [], \"funcCallback\": \"cb\"}"));
            Assert.Equal("1*cb", CamsHandle.Handle("{\"functionID\": 3, \"args\": [], \"funcCallback\": \"cb\"}"));
            Assert.Equal("1.0.0.0*cb", CamsHandle.Handle("{\"functionID\": 4, \"args\": [], \"funcCallback\": \"cb\"}"));

            // A licence set for another domain does not open the gate for this one.
            CamsHandle.IsLicenseChecked = true;
            Assert.StartsWith("{\"code\":-1,\"desc\":\"License not set", CamsHandle.Handle("{\"functionID\": 14, \"args\": [], \"funcCallback\": \"cb\"}"));
        }

        [Fact]
        public void SetLicenseRefusesAKeySignedByAnotherCertificate()
        {
            CamsHandle.IsLicenseChecked = false;
            CamsHandle.domain = "example.com";
            string folder = Path.Combine(SoftHsm.Root, "licence");
            Directory.CreateDirectory(folder);
            // The self-signed key and certificate (CN=Other) are exported with the same 3DES and
            // SHA-1 protection as signer.pfx in TokenJobTests.
            SoftHsm.Run(folder, "openssl", "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -subj /CN=Other -days 30");
            SoftHsm.Run(folder, "openssl", "pkcs12 -export -in cert.pem -inkey key.pem -out other.pfx -passout pass:pw -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
            X509Certificate2 other = new X509Certificate2(Path.Combine(folder, "other.pfx"), "pw");

            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<License><CAMS>*</CAMS><NgayBatDau>00:00:00</NgayBatDau><NgayKetThuc>00:00:00</NgayKetThuc></License>");
            SignedXml signed = new SignedXml(doc) { SigningKey = other.PrivateKey };
            // An empty reference URI with the enveloped-signature transform signs the whole
            // licence document, and KeyInfo carries the signer's certificate for Handle to
            // compare.
            Reference reference = new Reference("");
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signed.AddReference(reference);
            signed.KeyInfo.AddClause(new KeyInfoX509Data(other));
            signed.ComputeSignature();
            doc.DocumentElement.AppendChild(signed.GetXml());
            // Function 2 takes the licence as Base64 of its UTF-8 XML.
            string key = Convert.ToBase64String(Encoding.UTF8.GetBytes(doc.OuterXml));

            // The signature itself verifies ("The license invalid" otherwise); the thumbprint does not match.
            Assert.Equal("{\"code\":-1,\"desc\":\"\"}*cb", CamsHandle.Handle("{\"functionID\": 2, \"args\": [\"" + key + "\"], \"funcCallback\": \"cb\"}"));
            // After the refusal the flag stays false and the domain is not added to the checked
            // list.
            Assert.False(CamsHandle.IsLicenseChecked);
            Assert.DoesNotContain("example.com", CamsHandle.DomainLicensChecked);
        }
    }
}
