// Stand-in for norvovan_cms_token_manager.exe, the maker's token manager that TokenHandle.Execute runs
// and that cannot be had: only the requests BraleTro sends, written from its callers. Its one argument
// is Base64 of the UTF-8 JSON of a TkRequest; it works on the token through Pkcs11Interop, builds
// PKCS#10 requests with BouncyCastle, and writes Base64 of the UTF-8 JSON answer to standard output.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using BraleTro;
using BraleTro.Token;
using CamsXmlSigLib;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.PDF;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.X509;
using AlgorithmIdentifier = Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier;

namespace TokenManager
{
    class TkAnswer : TkList
    {
        public string csr { get; set; }
    }

    class Program
    {
        private static readonly Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();
        private static readonly TkAnswer Success = new TkAnswer() { result = "1" };

        [STAThread]
        static void Main(string[] args)
        {
            TkAnswer answer;
            try
            {
                answer = Run(JsonHandle.ConvertStringToObject<TkRequest>(Encoding.UTF8.GetString(Convert.FromBase64String(args[0]))));
            }
            catch (Pkcs11Exception ex)
            {
                // The callers look for the CKR value in "result" (49: the token is full) and for
                // "Authentication error" in the message of a wrong PIN.
                string message = ex.RV == CKR.CKR_PIN_INCORRECT ? "Authentication error: " + ex.Message : ex.Message;
                answer = new TkAnswer() { result = "PKCS#11 method failed. Error code: " + (ulong)ex.RV, message = message };
            }
            catch (Exception ex)
            {
                answer = new TkAnswer() { result = "-1", message = ex.Message };
            }
            Console.Write(Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonHandle.ConvertObjectToJsonStringIgnoreNull(answer))));
        }

        private static TkAnswer Run(TkRequest request)
        {
            switch ((TK_REQUEST_TYPE)Enum.Parse(typeof(TK_REQUEST_TYPE), request.type))
            {
                case TK_REQUEST_TYPE.TOKEN_INFO:
                    Require(request.dll_list);
                    List<TkInfo> tokens = new List<TkInfo>();
                    foreach (var token in Tokens(request.dll_list))
                    {
                        ITokenInfo info = token.Value.GetTokenInfo();
                        tokens.Add(new TkInfo() { Driver = token.Key, Label = info.Label.Trim(), Manufacturer = info.ManufacturerId.Trim(), SerialNumber = info.SerialNumber.Trim() });
                    }
                    return new TkAnswer() { result = "1", token_info = tokens };
                case TK_REQUEST_TYPE.GENERATE_KEY:
                    Require(request.keyLength, request.dllName, request.serialNumber);
                    return OnToken(request, GenerateKey);
                case TK_REQUEST_TYPE.GENERATE_CSR:
                    Require(request.dll_list, request.cert);
                    return GenerateCsr(request);
                case TK_REQUEST_TYPE.IMPORT_CERT:
                    Require(request.dllName, request.serialNumber, request.cert);
                    return OnToken(request, ImportCert);
                case TK_REQUEST_TYPE.INIT_TOKEN:
                    Require(request.dllName, request.serialNumber, request.soPIN, request.userPIN);
                    return OnToken(request, (slot, r) =>
                    {
                        slot.InitToken(r.soPIN, slot.GetTokenInfo().Label.Trim());
                        return SetUserPin(slot, r);
                    });
                case TK_REQUEST_TYPE.UNLOCK_TOKEN:
                default:
                    Require(request.dllName, request.serialNumber, request.soPIN, request.userPIN);
                    return OnToken(request, SetUserPin);
            }
        }

        private static void Require(params string[] fields)
        {
            if (fields.Any(string.IsNullOrEmpty))
            {
                throw new ArgumentException("Parameters invalid");
            }
        }

        /// <summary>
        /// Each token present in each library of the ';'-separated list, with the library's name; a
        /// library that does not load has none. A library stays open until the caller moves past it.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, ISlot>> Tokens(string dllList)
        {
            foreach (string driver in dllList.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                IPkcs11Library library;
                try
                {
                    library = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, driver, AppType.SingleThreaded);
                }
                catch (Exception)
                {
                    continue;
                }
                using (library)
                {
                    foreach (ISlot slot in library.GetSlotList(SlotsType.WithTokenPresent))
                    {
                        yield return new KeyValuePair<string, ISlot>(driver, slot);
                    }
                }
            }
        }

        /// <summary>
        /// Does the work on the token of the request's library whose serial is the request's.
        /// </summary>
        private static TkAnswer OnToken(TkRequest request, Func<ISlot, TkRequest, TkAnswer> work)
        {
            foreach (var token in Tokens(request.dllName))
            {
                if (token.Value.GetTokenInfo().SerialNumber.Trim() == request.serialNumber)
                {
                    return work(token.Value, request);
                }
            }
            return new TkAnswer() { result = "-1", message = "Usb token not found: " + request.serialNumber };
        }

        /// <summary>
        /// The request carries no user PIN for these logins, so the user is asked for it.
        /// </summary>
        private static void LoginUser(ISession session)
        {
            PinDialog dialog = new PinDialog();
            dialog.ShowDialog();
            if (string.IsNullOrEmpty(dialog.pin))
            {
                throw new OperationCanceledException("User cancel");
            }
            session.Login(CKU.CKU_USER, dialog.pin);
        }

        private static List<IObjectAttribute> Template(CKO objectClass, CKA type, byte[] value)
        {
            return new List<IObjectAttribute>() { Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, objectClass), Factories.ObjectAttributeFactory.Create(type, value) };
        }

        private static byte[] Modulus(X509Certificate2 cert)
        {
            return ((RSA)cert.PublicKey.Key).ExportParameters(false).Modulus;
        }

        private static TkAnswer GenerateKey(ISlot slot, TkRequest request)
        {
            using (ISession session = slot.OpenSession(SessionType.ReadWrite))
            {
                LoginUser(session);
                var attribute = Factories.ObjectAttributeFactory;
                byte[] id = Guid.NewGuid().ToByteArray();
                session.GenerateKeyPair(Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS_KEY_PAIR_GEN),
                    new List<IObjectAttribute>()
                    {
                        attribute.Create(CKA.CKA_TOKEN, true), attribute.Create(CKA.CKA_ID, id), attribute.Create(CKA.CKA_VERIFY, true),
                        attribute.Create(CKA.CKA_MODULUS_BITS, ulong.Parse(request.keyLength)), attribute.Create(CKA.CKA_PUBLIC_EXPONENT, new byte[] { 1, 0, 1 })
                    },
                    new List<IObjectAttribute>()
                    {
                        attribute.Create(CKA.CKA_TOKEN, true), attribute.Create(CKA.CKA_ID, id), attribute.Create(CKA.CKA_PRIVATE, true),
                        attribute.Create(CKA.CKA_SENSITIVE, true), attribute.Create(CKA.CKA_SIGN, true)
                    },
                    out IObjectHandle publicKey, out IObjectHandle privateKey);
                // The request asks for no subject; the CA sets it when it issues the certificate.
                return new TkAnswer() { result = "1", csr = Csr(session, publicKey, privateKey, X509Name.GetInstance(new DerSequence())) };
            }
        }

        /// <summary>
        /// A PKCS#10 request (Base64 DER, SHA-256 with RSA) for the token's key pair, signed on the token.
        /// </summary>
        private static string Csr(ISession session, IObjectHandle publicKey, IObjectHandle privateKey, X509Name subject)
        {
            List<IObjectAttribute> values = session.GetAttributeValue(publicKey, new List<CKA>() { CKA.CKA_MODULUS, CKA.CKA_PUBLIC_EXPONENT });
            RsaKeyParameters key = new RsaKeyParameters(false, new BigInteger(1, values[0].GetValueAsByteArray()), new BigInteger(1, values[1].GetValueAsByteArray()));
            CertificationRequestInfo info = new CertificationRequestInfo(subject, SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(key), new DerSet());
            // The session is the caller's to close, so the signer is not disposed.
            byte[] signature = new Pkcs11RsaSignature(null, session, privateKey).SignHashSHA256(SHA256.Create().ComputeHash(info.GetDerEncoded()));
            CertificationRequest request = new CertificationRequest(info, new AlgorithmIdentifier(PkcsObjectIdentifiers.Sha256WithRsaEncryption, DerNull.Instance), new DerBitString(signature));
            return Convert.ToBase64String(request.GetDerEncoded());
        }

        /// <summary>
        /// A request with the certificate's subject for the key pair of the certificate, on the first
        /// token of the list that holds its public key.
        /// </summary>
        private static TkAnswer GenerateCsr(TkRequest request)
        {
            X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(request.cert));
            byte[] modulus = Modulus(cert);
            foreach (var token in Tokens(request.dll_list))
            {
                if (!token.Value.GetTokenInfo().TokenFlags.TokenInitialized)
                {
                    continue;
                }
                using (ISession session = token.Value.OpenSession(SessionType.ReadOnly))
                {
                    IObjectHandle publicKey = session.FindAllObjects(Template(CKO.CKO_PUBLIC_KEY, CKA.CKA_MODULUS, modulus)).FirstOrDefault();
                    if (publicKey != null)
                    {
                        LoginUser(session);
                        IObjectHandle privateKey = session.FindAllObjects(Template(CKO.CKO_PRIVATE_KEY, CKA.CKA_MODULUS, modulus)).First();
                        return new TkAnswer() { result = "1", csr = Csr(session, publicKey, privateKey, X509Name.GetInstance(Asn1Object.FromByteArray(cert.SubjectName.RawData))) };
                    }
                }
            }
            return new TkAnswer() { result = "-1", message = "Not found key of certificate: " + cert.Subject };
        }

        /// <summary>
        /// Stores the bundle's certificates that the token does not hold yet, the end-user one under
        /// the id of its private key; destroyOldCert "1" first removes the certificates under that id.
        /// </summary>
        private static TkAnswer ImportCert(ISlot slot, TkRequest request)
        {
            SignedCms bundle = new SignedCms();
            bundle.Decode(Convert.FromBase64String(Regex.Replace(request.cert, "-----[A-Z0-9 ]+-----|\\s", "")));
            X509Certificate2 user = bundle.Certificates.Cast<X509Certificate2>().First(c => !c.Extensions.OfType<X509BasicConstraintsExtension>().Any(e => e.CertificateAuthority));
            using (ISession session = slot.OpenSession(SessionType.ReadWrite))
            {
                LoginUser(session);
                IObjectHandle privateKey = session.FindAllObjects(Template(CKO.CKO_PRIVATE_KEY, CKA.CKA_MODULUS, Modulus(user))).FirstOrDefault();
                if (privateKey == null)
                {
                    return new TkAnswer() { result = "-1", message = "Not found private key of certificate: " + user.Subject };
                }
                byte[] id = session.GetAttributeValue(privateKey, new List<CKA>() { CKA.CKA_ID })[0].GetValueAsByteArray();
                if (request.destroyOldCert == "1")
                {
                    session.FindAllObjects(Template(CKO.CKO_CERTIFICATE, CKA.CKA_ID, id)).ForEach(session.DestroyObject);
                }
                foreach (X509Certificate2 cert in bundle.Certificates)
                {
                    if (session.FindAllObjects(Template(CKO.CKO_CERTIFICATE, CKA.CKA_VALUE, cert.RawData)).Count > 0)
                    {
                        continue;
                    }
                    List<IObjectAttribute> attributes = Template(CKO.CKO_CERTIFICATE, CKA.CKA_VALUE, cert.RawData);
                    attributes.Add(Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true));
                    attributes.Add(Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509));
                    attributes.Add(Factories.ObjectAttributeFactory.Create(CKA.CKA_SUBJECT, cert.SubjectName.RawData));
                    attributes.Add(Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, cert.GetNameInfo(X509NameType.SimpleName, false)));
                    if (cert.RawData.SequenceEqual(user.RawData))
                    {
                        attributes.Add(Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, id));
                    }
                    session.CreateObject(attributes);
                }
            }
            return Success;
        }

        /// <summary>
        /// Logs in as SO with the request's SO PIN and sets the user PIN to the request's.
        /// </summary>
        private static TkAnswer SetUserPin(ISlot slot, TkRequest request)
        {
            using (ISession session = slot.OpenSession(SessionType.ReadWrite))
            {
                session.Login(CKU.CKU_SO, request.soPIN);
                session.InitPin(request.userPIN);
                session.Logout();
            }
            return Success;
        }
    }
}
