/*
 * Each test calls a numbered function through SoftHsm.Handle with string arguments and reads the
 * JSON answer it returns. In the asserts shown, "code" is 1 on success and -1 on failure, and the
 * answer carries "data" or "desc". When a function asks for a PIN, a task from SoftHsm.Answer runs
 * alongside Handle to answer the dialog, and the test waits on that task afterwards. Certificates
 * to import are issued with openssl in the fixture's folder and then read back from the token
 * through function 6. xUnit gives each test class its own SoftHsm fixture instance, shared by the
 * tests of that class.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Xunit;

namespace Tests
{
    /// <summary>The functions that BraleTro hands to the token manager stand-in.</summary>
    public class TokenManagerTests : IClassFixture<SoftHsm>
    {
        private readonly SoftHsm hsm;

        public TokenManagerTests(SoftHsm hsm)
        {
            this.hsm = hsm;
        }

        /// <summary>Calls Handle while a task types the user PIN into the token manager's prompt.</summary>
        private static JObject WithPin(int functionID, params string[] args)
        {
            // The typing task has to start before Handle, because Handle blocks until the prompt
            // is answered. Waiting on the task afterwards makes any failure inside it show up in
            // the test.
            Task typing = SoftHsm.Answer(TokenJobTests.PinDialog, SoftHsm.UserPin);
            JObject answer = SoftHsm.Handle(functionID, args);
            typing.Wait();
            return answer;
        }

        /// <summary>The PKCS#10 request in an answer: Base64 of the UTF-8 of the Base64 DER.</summary>
        private static Pkcs10CertificationRequest Csr(JObject answer)
        {
            Assert.Equal(1, (int)answer["code"]);
            // The data is decoded twice: Base64 yields UTF-8 text, and that text is itself the
            // Base64 of the DER request.
            string csr = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String((string)answer["data"]));
            Pkcs10CertificationRequest request = new Pkcs10CertificationRequest(Convert.FromBase64String(csr));
            // Verify checks the request's signature against the public key inside the request, so
            // it passes only if the key that signed is the key being certified.
            Assert.True(request.Verify());
            return request;
        }

        /// <summary>A PEM bundle of a certificate issued by the test CA for the fixture's key, and the CA.</summary>
        private string IssueBundle(string name)
        {
            // The CA signs req.pem with the subject set to CN=name. Every bundle therefore
            // certifies the key in that request and differs only in the name.
            hsm.Run("openssl", "x509 -req -in req.pem -CA ca.pem -CAkey ca.key -CAcreateserial -days 30 -subj /CN=" + name + " -out " + name + ".pem");
            // With -nocrl, the certificate and the CA go into one PKCS#7 file, which the import
            // functions take as text.
            hsm.Run("openssl", "crl2pkcs7 -nocrl -certfile " + name + ".pem -certfile ca.pem -out " + name + ".p7b");
            return File.ReadAllText(Path.Combine(hsm.Folder, name + ".p7b"));
        }

        private string[] TokenCertificates()
        {
            string data = (string)SoftHsm.Handle(6, SoftHsm.Library, hsm.Serial)["data"];
            // The subject names are sorted so that the asserts can compare them against a fixed
            // array.
            return JArray.Parse(data).Select(c => (string)c["subjectCN"]).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void GetTokenInfoListsTheTokensOfTheLibrariesThatLoad()
        {
            // The first library in this semicolon list can't be loaded. The answer is still code 1
            // and still lists the tokens of the library that does load.
            JObject answer = SoftHsm.Handle(5, "/usr/lib/none/libnone.so;" + SoftHsm.Library);
            Assert.Equal(1, (int)answer["code"]);
            JObject token = (JObject)JArray.Parse((string)answer["data"]).Single(t => (string)t["SerialNumber"] == hsm.Serial);
            Assert.Equal(SoftHsm.Library, (string)token["Driver"]);
            Assert.Equal("SoftHSM project", (string)token["Manufacturer"]);
        }

        [Fact]
        public void GenerateKeyGivesARequestSignedByTheNewKey()
        {
            Pkcs10CertificationRequest request = Csr(WithPin(9, "2048", SoftHsm.Library, hsm.Serial));
            // The modulus length follows the first argument, here 2048 bits.
            Assert.Equal(2048, ((RsaKeyParameters)request.GetPublicKey()).Modulus.BitLength);

            // A cancelled prompt in the token manager.
            Task typing = SoftHsm.Answer(TokenJobTests.PinDialog, "", "Escape");
            JObject answer = SoftHsm.Handle(12, "2048", SoftHsm.Library, hsm.Serial);
            typing.Wait();
            // The whole answer is compared as compact JSON, which fixes both the code and the desc
            // text.
            Assert.Equal("{\"code\":-1,\"desc\":\"User cancel\"}", answer.ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void GenerateCsrWithExistKeyAsksForTheCertificateKeyAndSubject()
        {
            // No serial is passed here. The request reuses the certificate's subject and key,
            // which is why the moduli are compared.
            Pkcs10CertificationRequest request = Csr(WithPin(11, SoftHsm.Library, hsm.CertBase64));
            Assert.Equal("CN=Test Signer,O=Test", request.GetCertificationRequestInfo().Subject.ToString());
            byte[] modulus = ((System.Security.Cryptography.RSA)hsm.Cert.PublicKey.Key).ExportParameters(false).Modulus;
            // BigInteger(1, bytes) reads the exported bytes as unsigned big-endian, matching how
            // BouncyCastle holds the modulus.
            Assert.Equal(new BigInteger(1, modulus), ((RsaKeyParameters)request.GetPublicKey()).Modulus);
        }

        [Fact]
        public void ImportCertStoresTheBundleAndDestroyOldReplacesTheKeysCertificate()
        {
            // With "0", the existing certificates stay, so Second is added beside Test Signer and
            // TestCA.
            Assert.Equal(1, (int)WithPin(10, SoftHsm.Library, hsm.Serial, IssueBundle("Second"), "0")["code"]);
            Assert.Equal(new[] { "Second", "Test Signer", "TestCA" }, TokenCertificates());

            // With "1", the earlier end-entity certificates are gone, leaving only TestCA and
            // Third.
            Assert.Equal(1, (int)WithPin(10, SoftHsm.Library, hsm.Serial, IssueBundle("Third"), "1")["code"]);
            Assert.Equal(new[] { "TestCA", "Third" }, TokenCertificates());
        }

        [Fact]
        public void ImportCertV2AnswersTheEndUserCertificate()
        {
            JObject answer = WithPin(17, SoftHsm.Library, hsm.Serial, IssueBundle("Fourth"), "0");
            Assert.Equal(1, (int)answer["code"]);
            // Here data is a JSON object for the end-user certificate, not for the CA that came in
            // the same bundle.
            JObject cert = JObject.Parse((string)answer["data"]);
            Assert.Equal("CN=Fourth", (string)cert["subjectDN"]);
            Assert.Equal("CN=TestCA", (string)cert["issuerDN"]);
        }
    }

    /// <summary>initToken and unlockToken, on a token of their own.</summary>
    public class TokenAdminTests : IClassFixture<SoftHsm>
    {
        private readonly SoftHsm hsm;

        public TokenAdminTests(SoftHsm hsm)
        {
            this.hsm = hsm;
        }

        private int Login(string pin)
        {
            // The last argument is "1" for these user-PIN logins; the SO login check at the end of
            // the next test passes "0".
            return (int)SoftHsm.Handle(14, SoftHsm.Library, hsm.Serial, pin, "1")["code"];
        }

        [Fact]
        public void UnlockTokenSetsTheUserPinWithTheSoPin()
        {
            // A wrong user PIN sets the token's USER_PIN_COUNT_LOW; the unlock looks at the SO PIN's
            // flags only. Refused, it would wait on its warning box.
            Assert.Equal(-1, Login("000000"));
            // Handle runs on a task with a 30-second limit, so a call stuck on a warning box fails
            // the assert instead of hanging the test run.
            Task<JObject> unlock = Task.Run(() => SoftHsm.Handle(8, SoftHsm.Library, hsm.Serial, SoftHsm.SoPin, "222222"));
            Assert.True(unlock.Wait(30000), "unlockToken refused after a wrong user PIN");
            Assert.Equal(1, (int)unlock.Result["code"]);
            Assert.Equal(1, Login("222222"));

            Task warning = SoftHsm.Answer(TokenJobTests.Warning, "");
            // A wrong SO PIN brings up a warning box, which the task answers with empty input.
            JObject answer = SoftHsm.Handle(8, SoftHsm.Library, hsm.Serial, "11111111", "222222");
            warning.Wait();
            Assert.Equal(-1, (int)answer["code"]);
            Assert.StartsWith("Authentication error", (string)answer["desc"]);

            // SoftHSM sets SO_PIN_COUNT_LOW after one wrong SO PIN, until an SO login succeeds.
            warning = SoftHsm.Answer(TokenJobTests.Warning, "");
            answer = SoftHsm.Handle(8, SoftHsm.Library, hsm.Serial, SoftHsm.SoPin, "222222");
            warning.Wait();
            Assert.Equal("SO PIN incorrect", (string)answer["desc"]);
            // This SO login succeeds with the right PIN, which the comment above says ends the
            // low-count state.
            Assert.Equal(1, (int)SoftHsm.Handle(14, SoftHsm.Library, hsm.Serial, SoftHsm.SoPin, "0")["code"]);
        }

        [Fact]
        public void InitTokenEmptiesTheTokenAndSetsTheUserPin()
        {
            Assert.Equal(1, (int)SoftHsm.Handle(7, SoftHsm.Library, hsm.Serial, SoftHsm.SoPin, "333333")["code"]);
            Assert.Equal(1, Login("333333"));
            // After initialisation the certificate list comes back as an empty string rather than
            // a JSON array.
            Assert.Equal("", (string)SoftHsm.Handle(6, SoftHsm.Library, hsm.Serial)["data"]);
        }
    }
}
