/*
 * Exposes USB token operations to a JSON-based caller: each public method that takes a JArray
 * reads positional string arguments, validates them, and answers with a JSON string from
 * Utils.CreateJsonResult carrying a TOKEN_RESULT code. Key generation, CSR creation, certificate
 * import, token initialisation and unlocking go to a companion executable next to this assembly.
 * Execute passes it a Base64-encoded JSON TkRequest on the command line and reads a Base64-encoded
 * JSON reply from its standard output. Certificate listing, PIN checks and changes, and memory and
 * SO PIN status checks load the PKCS#11 library in-process through Pkcs11Interop, confined by
 * GetLibraryPath, and pick a token by its trimmed serial. Signing of hashes, XML and PDF is handed
 * to the Cms, XmlSigner and Pdf helpers, and the PDF paths first collect the PIN through a modal
 * PinDialog.
 */
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BraleTro.Certificate;
using BraleTro.Signature;
using CamsXmlSigLib;
using CamsXmlSigLib.Pdf;

namespace BraleTro.Token
{
    /// <summary>
    /// All members are static, so instances hold no state; the only shared data is the factory set
    /// and the retry limit.
    /// </summary>
    public class TokenHandle
    {
        /// <summary>
        /// One factory set serves every in-process library load; each load sits in a using block,
        /// so the library is loaded and released again on every call.
        /// </summary>
        private static readonly Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();

        /// <summary>
        /// Runs the companion executable once and returns everything it writes to standard output,
        /// or null when the executable is absent. The request JSON is UTF-8 encoded and then
        /// Base64-encoded, so it travels as one command-line argument with no spaces or quotes.
        /// Callers expect the reply to be Base64 of UTF-8 JSON and decode it the same way.
        /// </summary>
        public static String Execute(String myParam)
        {
            try
            {
                String result = null;
                // When the executable is missing, result stays null; GetTokenInfo then reports
                // "Unknown exception", while the other callers fail in
                // Convert.FromBase64String(null) and return that exception's message as tkFailed.
                if (File.Exists(PathName))
                {
                    ProcessUtils.SetPinDialogAlwaysTop();
                    // Standard output is redirected so the reply can be read; standard error is
                    // not redirected, and no console window is created.
                    using (Process p = new Process
                    {
                        StartInfo = new ProcessStartInfo()
                        {
                            FileName = PathName,
                            Arguments = Convert.ToBase64String(Encoding.UTF8.GetBytes(myParam)),
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            RedirectStandardError = false,
                            CreateNoWindow = true
                        }
                    })
                    {
                        Utils.LOG("BraleTro.tmp", "Start");
                        p.Start();
                        Utils.LOG("BraleTro.tmp", "Started");
                        // ReadToEnd blocks until the child closes its standard output, normally
                        // when it exits, so this call waits for the whole token operation before
                        // the process object is disposed.
                        result = p.StandardOutput.ReadToEnd();
                    }
                    // The raw Base64 reply is logged before it is returned.
                    Utils.LOG("BraleTro.output", result);
                }
                else
                {
                    Utils.LOG("BraleTro.Execute", "Not found my partner");
                }


                return result;
            }catch(Exception ex)
            {
                throw ex;
            }
        }




        /// <summary>
        /// The companion executable is expected in the same directory as the executing assembly;
        /// Execute checks that it exists before each run.
        /// </summary>
        private static String PathName { 
        get
            {
                return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "norvovan_cms_token_manager.exe");
            }
        }

        /// <summary>
        /// Resolves a PKCS#11 library name against Environment.SystemDirectory (/usr/lib where that
        /// is empty, as under Mono on Linux) and returns the full path; throws ArgumentException
        /// when the result leaves that directory. Every direct Pkcs11 load in this class goes
        /// through here.
        /// </summary>
        private static String GetLibraryPath(String libraryName)
        {
            // The trailing separator makes the prefix test below match whole directories only:
            // with a base of C:\Windows\System32\, a resolved C:\Windows\System32x\a.dll does not
            // start with it and is rejected.
            String baseDir = Path.GetFullPath(string.IsNullOrEmpty(Environment.SystemDirectory) ? "/usr/lib" : Environment.SystemDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath collapses ".." segments, and Path.Combine returns an absolute
            // libraryName unchanged. So "sub\lib.dll" stays inside the base, while "..\lib.dll" or
            // an absolute path elsewhere resolves outside it and throws below.
            String fullPath = Path.GetFullPath(Path.Combine(baseDir, libraryName));
            // The comparison ignores case, so a library name that differs from the system
            // directory only in letter case is still accepted.
            if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Invalid PKCS#11 library: " + libraryName);
            }
            return fullPath;
        }

        /// <summary>
        /// Argument 0 is a driver list, passed through as dll_list. The companion executable
        /// enumerates the tokens, and the token_info entries of its reply are returned as a JSON
        /// array, with IsSupportSHA2 filled in here from each entry's Driver.
        /// </summary>
        public static String GetTokenInfo(JArray funcArgs)
        {
            List<String> newfuncArgs = Utils.JArrayToArray(funcArgs);
            String dll_list = null;
            try
            {
                // An empty funcArgs list makes this index throw, and the exception text is
                // returned with tkInvalidParameters.
                dll_list = newfuncArgs[0];
            }
            catch (Exception ex)
            {
                Utils.LOG("TokenHandle.GetTokenInfo", ex.Message);
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkInvalidParameters, ex.Message, null, null, null);
            }

            if (string.IsNullOrEmpty(dll_list))
            {
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkInvalidParameters, "Dll list null or empty", null, null, null);
            }

            try
            {
                // Only dll_list and type are set on the request.
                String result = Execute(JsonHandle.ConvertObjectToJsonStringIgnoreNull(new TkRequest() { dll_list = dll_list, type = TK_REQUEST_TYPE.TOKEN_INFO.ToString() }));
                if (!string.IsNullOrEmpty(result))
                {
                    TkList tkReps = JsonHandle.ConvertStringToObject<TkList>(Encoding.UTF8.GetString(Convert.FromBase64String(result)));
                    // The executable signals success with result "1"; any other value returns its
                    // message as tkFailed. A reply without a result field makes Equals throw, and
                    // the catch below reports that.
                    if (tkReps.result.Equals("1"))
                    {
                        foreach (TkInfo i in tkReps.token_info)
                        {
                            // IsSupportSHA2 is computed locally from the driver name and
                            // overwrites whatever the reply carried.
                            i.IsSupportSHA2 = Utils.IsSupportSHA256(i.Driver);
                        }
                        return Utils.CreateJsonResult((int)TOKEN_RESULT.tkSuccess, null, JsonHandle.ConvertObjectToJsonString(tkReps.token_info), null, null);
                    }
                    else
                    {
                        return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, tkReps.message, null, null, null);
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LOG("TokenHandle.GetTokenInfo", ex.Message);
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, ex.Message, null, null, null);
            }
            // Reached only when Execute returned null or an empty string.
            return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, "Unknown exception", null, null, null);
        }

        /// <summary>
        /// Arguments: library and token serial. Both indexes must exist, but the serial may be
        /// empty, in which case certificates from every present token are listed. The code is
        /// always tkSuccess once the library name passes, because GetObjectCerts reports failures
        /// only as an empty or partial list.
        /// </summary>
        public static String GetCertInfo(JArray funcArgs)
        {
            List<String> newfuncArgs = Utils.JArrayToArray(funcArgs);
            String dllName = null;
            String tokenSerial = null;
            try
            {
                dllName = newfuncArgs[0];
                tokenSerial = newfuncArgs[1];
            }
            catch (Exception ex)
            {
                Utils.LOG("TokenHandle.GetCertInfo", ex.Message);
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkInvalidParameters, ex.Message, null, null, null);
            }

            // Only the library is required; an empty serial widens the search to all tokens.
            if (string.IsNullOrEmpty(dllName))
            {
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkInvalidParameters, "Dll name null or empty", null, null, null);
            }

            // Returns an empty string when no certificate was found, and that empty string becomes
            // the data field of the success result.
            string resultStr = GetCertInfo(dllName, tokenSerial);

            return Utils.CreateJsonResult((int)TOKEN_RESULT.tkSuccess, null, resultStr, null, null);
        }

        /// <summary>
        /// Turns each certificate found by GetObjectCerts into a CertificateInfo: serial, subject
        /// and issuer simple names, validity dates and Base64 DER. It serialises the list, or
        /// returns an empty string when the list is empty.
        /// </summary>
        public static String GetCertInfo(String dllName, String tokenSerial)
        {
            List<X509Certificate2> lstCerts = GetObjectCerts(dllName, tokenSerial);
            Utils.LOG(MethodBase.GetCurrentMethod().Name, "Cert count: " + lstCerts.Count);
            if (lstCerts.Count == 0)
            {
                return "";
            }
            List<CertificateInfo> lstInfo = new List<CertificateInfo>();
            foreach (X509Certificate2 x509cert in lstCerts)
            {
                String certSerial = x509cert.GetSerialNumberString();
                // The second argument selects the issuer's name when true and the subject's name
                // when false.
                String subjectCommonName = x509cert.GetNameInfo(X509NameType.SimpleName, false);
                String issuerCommonName = x509cert.GetNameInfo(X509NameType.SimpleName, true);
                // ToShortDateString follows the current culture. The Replace only turns runs of
                // two slashes into four, so a date written with single separators passes through
                // unchanged.
                String validTo = x509cert.NotAfter.ToShortDateString().Replace("//", "////");
                String validFrom = x509cert.NotBefore.ToShortDateString().Replace("//", "////");
                // GetRawCertData returns the DER encoding, so rawCertData can be turned back into
                // a certificate with new X509Certificate2(Convert.FromBase64String(rawCertData)).
                String rawCertData = Convert.ToBase64String(x509cert.GetRawCertData());
                CertificateInfo certObj = new CertificateInfo(certSerial, subjectCommonName, issuerCommonName, validTo, validFrom, rawCertData);
                lstInfo.Add(certObj);
            }

            return JsonHandle.ConvertObjectToJsonString(lstInfo);
        }


        /// <summary>
        /// Loads the library and walks every slot that reports a token. For each token whose serial
        /// matches, or every token when tokenSerial is empty, it reads all certificate objects
        /// stored on the token through a read-only session. Any exception is logged and swallowed,
        /// so the caller gets whatever certificates were collected before it, possibly none.
        /// </summary>
        public static List<X509Certificate2> GetObjectCerts(String pkcs11Driver, String tokenSerial)
        {
            List<X509Certificate2> lstCerts = new List<X509Certificate2>();
            try
            {
                // GetLibraryPath throws for a path outside the system directory; that lands in the
                // catch below and yields an empty list.
                using (IPkcs11Library pkcs11 = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, GetLibraryPath(pkcs11Driver), AppType.SingleThreaded))
                {
                    // Display general information about library
                    ILibraryInfo libInfo = pkcs11.GetInfo();
                    Utils.LOG(MethodBase.GetCurrentMethod().Name, "Library: " + pkcs11Driver);
                    // Get list of available slots with a token present
                    foreach (ISlot slot in pkcs11.GetSlotList(SlotsType.WithTokenPresent))
                    {
                        // Get basic information about a slot such as slot manufacturer, flags, and hardware and firmware version
                        ISlotInfo slotInfo = slot.GetSlotInfo();
                        // Token serials can carry padding; the match below trims them and also
                        // removes NUL characters, so "1234  " or "1234\0\0" both match a requested
                        // "1234". The requested serial itself is not trimmed.
                        string tokenSerialNumber = slot.GetTokenInfo().SerialNumber;
                        Utils.LOG(MethodBase.GetCurrentMethod().Name, "tokenSerialNumber: " + tokenSerialNumber);
                        if (slotInfo.SlotFlags.TokenPresent)
                        {
                            // An empty tokenSerial short-circuits the test before
                            // tokenSerialNumber is used, so every present token qualifies.
                            if (string.IsNullOrEmpty(tokenSerial) || (tokenSerialNumber.Trim().Equals(tokenSerial) || tokenSerialNumber.Trim().Replace("\0", string.Empty).Equals(tokenSerial)))
                            {
                                ITokenInfo tokenInfo = slot.GetTokenInfo();
                                Utils.LOG(MethodBase.GetCurrentMethod().Name, "Token present: " + tokenInfo.SerialNumber);
                                // Open a session and serte operations on tokens
                                using (ISession session = slot.OpenSession(SessionType.ReadOnly))
                                {
                                    List<IObjectAttribute> searchTemplate = new List<IObjectAttribute>();
                                    // The template limits the search to certificate objects kept
                                    // on the token (CKA_TOKEN true), leaving out session objects.
                                    searchTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE));
                                    searchTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true));
                                    // FindAllObjects runs the whole search, from C_FindObjectsInit
                                    // to C_FindObjectsFinal.
                                    List<IObjectHandle> foundObjects = session.FindAllObjects(searchTemplate);
                                    foreach (IObjectHandle foundObject in foundObjects)
                                    {
                                        // GetAttributeValue returns attributes in the order
                                        // requested, so [0] is CKA_VALUE, the DER certificate. A
                                        // value that does not parse as a certificate throws and
                                        // ends the whole search through the outer catch.
                                        X509Certificate2 x509cert = new X509Certificate2(session.GetAttributeValue(foundObject, new List<CKA>() { CKA.CKA_VALUE, CKA.CKA_ID })[0].GetValueAsByteArray());
                                        lstCerts.Add(x509cert);
                                    }
                                    session.CloseSession();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LOG(MethodBase.GetCurrentMethod().Name, ex.Message);
            }
            return lstCerts;
        }

        /// <summary>
        /// Arguments: key length, library and token serial, all required. The token's free public
        /// memory is checked first; then the companion executable generates the key pair and CSR.
        /// On success the CSR text is returned as Base64 of its UTF-8 bytes.
        /// </summary>
        public static String GenKeyPairs(JArray funcArgs)
        {
            List<String> newfuncArgs = Utils.JArrayToArray(funcArgs);
            TkRequest tkRequest = new TkRequest();

            try
            {
                tkRequest.keyLength = newfuncArgs[0];
                tkRequest.dllName = newfuncArgs[1];
                tkRequest.serialNumber = newfuncArgs[2];
            }
            catch (Exception ex)
            {
                Utils.LOG("TokenHandle.GenKeyPairs", ex.Message);
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkInvalidParameters, ex.Message, null, null, null);
            }

            if (string.IsNullOrEmpty(tkRequest.keyLength) || string.IsNullOrEmpty(tkRequest.dllName) || string.IsNullOrEmpty(tkRequest.serialNumber))
            {
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkInvalidParameters, "Parameters invalid", null, null, null);
            }
            // CheckMemory loads the library in this process and shows its own dialog when memory
            // is zero. Any result other than tkSuccess becomes a tkFailed JSON through
            // GetTokenStatus, and no request is sent.
            CHECK_TOKEN checkToken = CheckMemory(tkRequest.dllName, tkRequest.serialNumber);
            if (checkToken != CHECK_TOKEN.tkSuccess)
            {
                return GetTokenStatus(checkToken);
            }

            tkRequest.type = TK_REQUEST_TYPE.GENERATE_KEY.ToString();
            String result = Execute(JsonHandle.ConvertObjectToJsonStringIgnoreNull(tkRequest));

            try
            {
                var jObject = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(result)));
                var _result = (string)jObject.SelectToken("result");
                // Tested before the "1" check: a result containing this PKCS#11 error text is
                // reported as the memory-full case, with a warning dialog, instead of as a generic
                // failure. A reply without a result field makes Contains throw into the catch.
                if (_result.Contains("PKCS#11 method failed. Error code: 49"))
                {
                    MessageBox.Show("Dung lượng Usb Token đã hết! Vui lòng xoá bớt dữ liệu!", "Cảnh báo!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, "Usb token memory is full", null, null, null);
                }
                if (_result.Equals("1"))
                {
                    var csr = (string)jObject.SelectToken("csr");
                    // A missing csr field gives null, and Encoding.UTF8.GetBytes then throws into
                    // the catch, which reports tkFailed.
                    return Utils.CreateJsonResult((int)TOKEN_RESULT.tkSuccess, null, Convert.ToBase64String(Encoding.UTF8.GetBytes(csr)), null, null);
                }
                else
                {
                    var message = (string)jObject.SelectToken("message");
                    return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, message, null, null, null);
                }
            }
            catch (Exception ex)
            {
                Utils.LOG("TokenHandle.GenKeyPairs", ex.Message);
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, ex.Message, null, null, null);
            }
        }

        /// <summary>
        /// Arguments: driver list and certificate. Asks the companion executable for a CSR on an
        /// existing key; unlike GenKeyPairs, there is no memory check and no memory-full mapping.
        /// The CSR comes back as Base64 of its UTF-8 text.
        /// </summary>
        public static String GenCSRWithExistKey(JArray funcArgs)
        {
            List<String> newfuncArgs = Utils.JArrayToArray(funcArgs);
            TkRequest tkRequest = new TkRequest();

            try
            {
                tkRequest.dll_list = newfuncArgs[0];
                tkRequest.cert = newfuncArgs[1];
                // hash is always sent with this fixed value; it never comes from the arguments.
                tkRequest.hash = "DHMV";
            }
            catch (Exception ex)
            {
                Utils.LOG("TokenHandle.GetCertInfo", ex.Message);
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkInvalidParameters, ex.Message, null, null, null);
            }

            if (string.IsNullOrEmpty(tkRequest.dll_list) || string.IsNullOrEmpty(tkRequest.cert))
            {
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkInvalidParameters, "Parameters invalid", null, null, null);
            }

            tkRequest.type = TK_REQUEST_TYPE.GENERATE_CSR.ToString();
            String result = Execute(JsonHandle.ConvertObjectToJsonStringIgnoreNull(tkRequest));
            try
            {
                var jObject = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(result)));
                var _result = (string)jObject.SelectToken("result");
                if (_result.Equals("1"))
                {
                    var csr = (string)jObject.SelectToken("csr");
                    return Utils.CreateJsonResult((int)TOKEN_RESULT.tkSuccess, null, Convert.ToBase64String(Encoding.UTF8.GetBytes(csr)), null, null);
                }
                else
                {
                    var message = (string)jObject.SelectToken("message");
                    return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, message, null, null, null);
                }
            }
            catch (Exception ex)
            {
                Utils.LOG("TokenHandle.GenCSRWithExistKey", ex.Message);
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, ex.Message, null, null, null);
            }
        }

        /// <summary>
        /// Arguments: library, token serial, certificate and destroy-old flag. Checks free memory,
        /// then has the companion executable write the certificate to the token. Success returns
        /// tkSuccess with no data.
        /// </summary>
        public static String ImportCertificate(JArray funcArgs)
        {
            List<String> newfuncArgs = Utils.JArrayToArray(funcArgs);
            TkRequest tkRequest = new TkRequest();

            try
            {
                tkRequest.dllName = newfuncArgs[0];
                tkRequest.serialNumber = newfuncArgs[1];
                tkRequest.cert = newfuncArgs[2];
                // An empty fourth argument defaults to "1". The argument must still be present: a
                // three-element list throws on this index and is reported as tkInvalidParameters.
                tkRequest.destroyOldCert = string.IsNullOrEmpty(newfuncArgs[3]) ? "1" : newfuncArgs[3];
            }
            catch (Exception ex)
            {
                Utils.LOG("TokenHandle.ImportCertificate", ex.Message);
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkInvalidParameters, ex.Message, null, null, null);
            }

            if (string.IsNullOrEmpty(tkRequest.dllName) || string.IsNullOrEmpty(tkRequest.serialNumber) || string.IsNullOrEmpty(tkRequest.cert))
            {
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkInvalidParameters, "Parameters invalid", null, null, null);
            }
            CHECK_TOKEN checkToken = CheckMemory(tkRequest.dllName, tkRequest.serialNumber);
            if (checkToken != CHECK_TOKEN.tkSuccess)
            {
                return GetTokenStatus(checkToken);
            }

            tkRequest.type = TK_REQUEST_TYPE.IMPORT_CERT.ToString();
            String result = Execute(JsonHandle.ConvertObjectToJsonStringIgnoreNull(tkRequest));
            try
            {
                var jObject = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(result)));
                var _result = (string)jObject.SelectToken("result");
                // Same memory-full mapping as GenKeyPairs, tested before the success check.
                if (_result.Contains("PKCS#11 method failed. Error code: 49"))
                {
                    MessageBox.Show("Dung lượng Usb Token đã hết! Vui lòng xoá bớt dữ liệu!", "Cảnh báo!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, "Usb token memory is full", null, null, null);
                }
                if (_result.Equals("1"))
                {
                    return Utils.CreateJsonResult((int)TOKEN_RESULT.tkSuccess, null, null, null, null);
                }
                else
                {
                    var message = (string)jObject.SelectToken("message");
                    return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, message, null, null, null);
                }
            }
            catch (Exception ex)
            {
                Utils.LOG("TokenHandle.ImportCertificate", ex.Message);
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, ex.Message, null, null, null);
            }
        }

        /// <summary>
        /// Treats a certificate as end-user unless it carries a Basic Constraints extension with
        /// the CA flag set; a certificate with no such extension counts as end-user. The extension
        /// is found by its OID's friendly name, so the test depends on that name reading "Basic
        /// Constraints".
        /// </summary>
        private static bool IsEndUserCert(X509Certificate2 x509cert)
        {
            X509ExtensionEnumerator enumerator = x509cert.Extensions.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var current = enumerator.Current;
                if (current.Oid.FriendlyName == "Basic Constraints")
                {
                    var basicConstraints = (X509BasicConstraintsExtension)current;
                    if (basicConstraints.CertificateAuthority)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Same arguments, checks and request as ImportCertificate. On success it also decodes the
        /// submitted certificate as a PKCS#7 bundle and returns a CertificateInfov2 JSON for its
        /// end-user certificate, including the full subject and issuer distinguished names.
        /// </summary>
        public static String ImportCertificatev2(JArray funcArgs)
        {
            List<String> newfuncArgs = Utils.JArrayToArray(funcArgs);
            TkRequest tkRequest = new TkRequest();

            try
            {
                tkRequest.dllName = newfuncArgs[0];
                tkRequest.serialNumber = newfuncArgs[1];
                tkRequest.cert = newfuncArgs[2];
                tkRequest.destroyOldCert = string.IsNullOrEmpty(newfuncArgs[3]) ? "1" : newfuncArgs[3];
            }
            catch (Exception ex)
            {
                Utils.LOG("TokenHandle.ImportCertificate", ex.Message);
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkInvalidParameters, ex.Message, null, null, null);
            }

            if (string.IsNullOrEmpty(tkRequest.dllName) || string.IsNullOrEmpty(tkRequest.serialNumber) || string.IsNullOrEmpty(tkRequest.cert))
            {
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkInvalidParameters, "Parameters invalid", null, null, null);
            }
            CHECK_TOKEN checkToken = CheckMemory(tkRequest.dllName, tkRequest.serialNumber);
            if (checkToken != CHECK_TOKEN.tkSuccess)
            {
                return GetTokenStatus(checkToken);
            }

            tkRequest.type = TK_REQUEST_TYPE.IMPORT_CERT.ToString();
            String result = Execute(JsonHandle.ConvertObjectToJsonStringIgnoreNull(tkRequest));
            try
            {
                var jObject = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(result)));
                var _result = (string)jObject.SelectToken("result");
                if (_result.Contains("PKCS#11 method failed. Error code: 49"))
                {
                    MessageBox.Show("Dung lượng Usb Token đã hết! Vui lòng xoá bớt dữ liệu!", "Cảnh báo!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, "Usb token memory is full", null, null, null);
                }
                if (_result.Equals("1"))
                {
                    string resultStr = null;
                    try
                    {
                        // The cert argument may be PEM-armoured: the BEGIN/END PKCS7 lines and
                        // CR/LF are removed before Base64 decoding, so armoured and bare Base64
                        // input both work.
                        byte[] p7b = Convert.FromBase64String(tkRequest.cert.Replace("-----BEGIN PKCS7-----", "").Replace("-----END PKCS7-----", "").Replace("\r", "").Replace("\n", ""));

                        SignedCms signedCms = new SignedCms();
                        signedCms.Decode(p7b);
                        // When the bundle holds several end-user certificates, each one overwrites
                        // resultStr, so the last one in collection order is returned.
                        foreach (var item in signedCms.Certificates)
                        {
                            if (IsEndUserCert(item))
                            {
                                String certSerial = item.GetSerialNumberString();
                                String subjectCommonName = item.GetNameInfo(X509NameType.SimpleName, false);
                                String issuerCommonName = item.GetNameInfo(X509NameType.SimpleName, true);
                                String validTo = item.NotAfter.ToShortDateString().Replace("//", "////");
                                String validFrom = item.NotBefore.ToShortDateString().Replace("//", "////");
                                String rawCertData = Convert.ToBase64String(item.GetRawCertData());
                                CertificateInfov2 certObj = new CertificateInfov2(certSerial, subjectCommonName, issuerCommonName, validTo, validFrom, rawCertData);
                                certObj.subjectDN = item.Subject;
                                certObj.issuerDN = item.Issuer;
                                resultStr = Newtonsoft.Json.JsonConvert.SerializeObject(certObj);
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        // A bundle that cannot be parsed only loses the returned details. The
                        // import has already succeeded, so the result is still tkSuccess, with
                        // null data.
                        Utils.LOG("TokenHandle.ImportCertificate", ex.Message);
                    }
                    return Utils.CreateJsonResult((int)TOKEN_RESULT.tkSuccess, null, resultStr, null, null);
                }
                else
                {
                    var message = (string)jObject.SelectToken("message");
                    return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, message, null, null, null);
                }
            }
            catch (Exception ex)
            {
                Utils.LOG("TokenHandle.ImportCertificate", ex.Message);
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, ex.Message, null, null, null);
            }
        }


        /// <summary>
        /// Arguments: library, token serial, SO PIN and user PIN, all required. The token's SO PIN
        /// status flags are checked in-process, then the companion executable performs the
        /// initialisation with both PINs.
        /// </summary>
        public static String InitToken(JArray funcArgs)
        {
            List<String> newfuncArgs = Utils.JArrayToArray(funcArgs);
            TkRequest tkRequest = new TkRequest();

            try
            {
                tkRequest.dllName = newfuncArgs[0];
                tkRequest.serialNumber = newfuncArgs[1];
                tkRequest.soPIN = newfuncArgs[2];
                tkRequest.userPIN = newfuncArgs[3];
            }
            catch (Exception ex)
            {
                Utils.LOG("TokenHandle.InitToken", ex.Message);
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkInvalidParameters, ex.Message, null, null, null);
            }

            if (string.IsNullOrEmpty(tkRequest.dllName) || string.IsNullOrEmpty(tkRequest.serialNumber) || string.IsNullOrEmpty(tkRequest.soPIN) || string.IsNullOrEmpty(tkRequest.userPIN))
            {
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkInvalidParameters, "Parameters invalid", null, null, null);
            }

            // CheckSOPINLow does not log in. It returns false when the token is not found, cannot
            // be read, or reports a low, final-try or locked SO PIN, and each of those cases is
            // reported with this message.
            if (!CheckSOPINLow(tkRequest.dllName, tkRequest.serialNumber, tkRequest.soPIN, TOKEN_PIN.SO))
            {
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, "SO PIN incorrect", null, null, null);
            }

            // Both PINs travel inside the request JSON, which Execute places Base64-encoded on the
            // child's command line.
            tkRequest.type = TK_REQUEST_TYPE.INIT_TOKEN.ToString();
            String result = Execute(JsonHandle.ConvertObjectToJsonStringIgnoreNull(tkRequest));
            try
            {
                var jObject = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(result)));
                var _result = (string)jObject.SelectToken("result");
                if (_result.Equals("1"))
                {
                    return Utils.CreateJsonResult((int)TOKEN_RESULT.tkSuccess, null, null, null, null);
                }
                else
                {
                    var message = (string)jObject.SelectToken("message");
                    return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, message, null, null, null);
                }
            }
            catch (Exception ex)
            {
                Utils.LOG("TokenHandle.InitToken", ex.Message);
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, ex.Message, null, null, null);
            }
        }

        /// <summary>
        /// Same arguments and SO PIN status gate as InitToken, and the companion executable
        /// performs the unlock. An "Authentication error" in the reply's message also shows a
        /// dialog before the failure is returned.
        /// </summary>
        public static String UnlockToken(JArray funcArgs)
        {
            List<String> newfuncArgs = Utils.JArrayToArray(funcArgs);
            TkRequest tkRequest = new TkRequest();

            try
            {
                tkRequest.dllName = newfuncArgs[0];
                tkRequest.serialNumber = newfuncArgs[1];
                tkRequest.soPIN = newfuncArgs[2];
                tkRequest.userPIN = newfuncArgs[3];
            }
            catch (Exception ex)
            {
                Utils.LOG("TokenHandle.UnlockToken", ex.Message);
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkInvalidParameters, ex.Message, null, null, null);
            }

            if (string.IsNullOrEmpty(tkRequest.dllName) || string.IsNullOrEmpty(tkRequest.serialNumber) || string.IsNullOrEmpty(tkRequest.soPIN) || string.IsNullOrEmpty(tkRequest.userPIN))
            {
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkInvalidParameters, "Parameters invalid", null, null, null);
            }

            if (!CheckSOPINLow(tkRequest.dllName, tkRequest.serialNumber, tkRequest.soPIN, TOKEN_PIN.SO))
            {
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, "SO PIN incorrect", null, null, null);
            }

            tkRequest.type = TK_REQUEST_TYPE.UNLOCK_TOKEN.ToString();
            String result = Execute(JsonHandle.ConvertObjectToJsonStringIgnoreNull(tkRequest));
            try
            {
                var jObject = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(result)));
                var _result = (string)jObject.SelectToken("result");
                if (_result.Equals("1"))
                {
                    return Utils.CreateJsonResult((int)TOKEN_RESULT.tkSuccess, null, null, null, null);
                }
                else
                {
                    var message = (string)jObject.SelectToken("message");
                    // A reply without a message field makes Contains throw here, and the catch
                    // reports that exception instead.
                    if (message.Contains("Authentication error"))
                    {
                        MessageBox.Show("SO PIN chưa chính xác", "Cảnh báo!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, message, null, null, null);
                }
            }
            catch (Exception ex)
            {
                Utils.LOG("TokenHandle.UnlockToken", ex.Message);
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, ex.Message, null, null, null);
            }
        }

        /// <summary>
        /// Arguments: library, token serial, old PIN, new PIN, and PIN type as an integer
        /// TOKEN_PIN. Runs in-process: it logs in as SO or user with the old PIN and calls SetPin,
        /// which changes the PIN of whoever is logged in. Only the first matching token is changed.
        /// </summary>
        public static String ChangePIN(JArray funcArgs)
        {

            String dllPath = null;
            String serialNumber = null;
            String oldPIN = null;
            String newPIN = null;
            TOKEN_PIN pinType = TOKEN_PIN.SO;
            try
            {
                List<String> newfuncArgs = Utils.JArrayToArray(funcArgs);
                dllPath = newfuncArgs[0];
                serialNumber = newfuncArgs[1];
                oldPIN = newfuncArgs[2];
                newPIN = newfuncArgs[3];
                // A missing fifth argument or a non-numeric value throws here and returns
                // tkInvalidParameters. The cast accepts any integer, and every value other than
                // TOKEN_PIN.SO takes the user branch below.
                pinType = (TOKEN_PIN)(int.Parse(newfuncArgs[4]));

            }
            catch (Exception ex)
            {
                Utils.LOG("TokenHandle.ChangePIN", ex.Message);
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkInvalidParameters, ex.Message, null, null, null);
            }

            if (string.IsNullOrEmpty(dllPath) || string.IsNullOrEmpty(serialNumber) || string.IsNullOrEmpty(oldPIN) || string.IsNullOrEmpty(newPIN))
            {
                Utils.LOG("TokenHandle.ChangePIN", "Parameters invalid");
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkInvalidParameters, "Parameters invalid", null, null, null);
            }

            // Identical old and new PINs are rejected before the token is touched.
            if(oldPIN.Equals(newPIN))
            {
                Utils.LOG("TokenHandle.ChangePIN", "Parameters invalid. Old pin and new pin is same");
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkInvalidParameters, "Parameters invalid. Old pin and new pin is same", null, null, null);
            }

            try
            {
                using (IPkcs11Library pkcs11 = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, GetLibraryPath(dllPath), AppType.SingleThreaded))
                {
                    // Display general information about library
                    ILibraryInfo libInfo = pkcs11.GetInfo();

                    Utils.LOG("TokenHandle.ChangePIN", "Library: " + dllPath);
                    // Get list of available slots with a token present
                    foreach (ISlot slot in pkcs11.GetSlotList(SlotsType.WithTokenPresent))
                    {
                        // Get basic information about a slot such as slot manufacturer, flags, and hardware and firmware version
                        ISlotInfo slotInfo = slot.GetSlotInfo();
                        string tokenSerialNumber = slot.GetTokenInfo().SerialNumber;
                        if (slotInfo.SlotFlags.TokenPresent)
                        {
                            if (string.IsNullOrEmpty(serialNumber) || (tokenSerialNumber.Trim().Equals(serialNumber) || tokenSerialNumber.Trim().Replace("\0", string.Empty).Equals(serialNumber)))
                            {
                                ITokenInfo tokenInfo = slot.GetTokenInfo();

                                // Open a session and resetPIN operations on tokens
                                using (ISession session = slot.OpenSession(SessionType.ReadWrite))
                                {
                                    // A wrong old PIN makes Login throw; the catch returns the
                                    // PKCS#11 message as tkFailed.
                                    if (pinType == TOKEN_PIN.SO)
                                    {
                                        session.Login(CKU.CKU_SO, Encoding.UTF8.GetBytes(oldPIN));
                                        session.SetPin(Encoding.UTF8.GetBytes(oldPIN), Encoding.UTF8.GetBytes(newPIN));
                                    }
                                    else
                                    {
                                        session.Login(CKU.CKU_USER, Encoding.UTF8.GetBytes(oldPIN));
                                        session.SetPin(Encoding.UTF8.GetBytes(oldPIN), Encoding.UTF8.GetBytes(newPIN));
                                    }
                                    // Logout and CloseSession run only on success; when Login or
                                    // SetPin throws, the using block still disposes the session.
                                    session.Logout();
                                    session.CloseSession();
                                    return Utils.CreateJsonResult((int)TOKEN_RESULT.tkSuccess, "", null, null, null);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LOG("TokenHandle.ChangePIN", ex.Message);
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, ex.Message, null, null, null);
            }
            // Reached when no present token matches the serial.
            return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, "", null, null, null);
        }

        /// <summary>
        /// Arguments: library, token serial, PIN and PIN type. Verifies the PIN by logging in and
        /// straight out again on the first matching token; success means Login did not throw.
        /// </summary>
        public static String CheckLogin(JArray funcArgs)
        {

            String dllPath = null;
            String serialNumber = null;
            String PIN = null;
            TOKEN_PIN pinType = TOKEN_PIN.USER;
            try
            {
                List<String> newfuncArgs = Utils.JArrayToArray(funcArgs);
                dllPath = newfuncArgs[0];
                serialNumber = newfuncArgs[1];
                PIN = newfuncArgs[2];
                // As in ChangePIN, a missing or non-numeric type returns tkInvalidParameters, and
                // any value other than SO logs in as user.
                pinType = (TOKEN_PIN)(int.Parse(newfuncArgs[3]));

            }
            catch (Exception ex)
            {
                Utils.LOG("TokenHandle.CheckLogin", ex.Message);
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkInvalidParameters, ex.Message, null, null, null);
            }

            if (string.IsNullOrEmpty(dllPath) || string.IsNullOrEmpty(serialNumber) || string.IsNullOrEmpty(PIN))
            {
                Utils.LOG("TokenHandle.CheckLogin", "Parameters invalid");
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkInvalidParameters, "Parameters invalid", null, null, null);
            }

            try
            {
                using (IPkcs11Library pkcs11 = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, GetLibraryPath(dllPath), AppType.SingleThreaded))
                {
                    // Display general information about library
                    ILibraryInfo libInfo = pkcs11.GetInfo();

                    Utils.LOG("TokenHandle.CheckLogin", "Library: " + dllPath);
                    // Get list of available slots with a token present
                    foreach (ISlot slot in pkcs11.GetSlotList(SlotsType.WithTokenPresent))
                    {
                        // Get basic information about a slot such as slot manufacturer, flags, and hardware and firmware version
                        ISlotInfo slotInfo = slot.GetSlotInfo();
                        string tokenSerialNumber = slot.GetTokenInfo().SerialNumber;
                        if (slotInfo.SlotFlags.TokenPresent)
                        {
                            if (string.IsNullOrEmpty(serialNumber) || (tokenSerialNumber.Trim().Equals(serialNumber) || tokenSerialNumber.Trim().Replace("\0", string.Empty).Equals(serialNumber)))
                            {
                                ITokenInfo tokenInfo = slot.GetTokenInfo();

                                // Open a session and resetPIN operations on tokens
                                using (ISession session = slot.OpenSession(SessionType.ReadWrite))
                                {
                                    if (pinType == TOKEN_PIN.SO)
                                    {
                                        session.Login(CKU.CKU_SO, Encoding.UTF8.GetBytes(PIN));
                                    }
                                    else
                                    {
                                        session.Login(CKU.CKU_USER, Encoding.UTF8.GetBytes(PIN));
                                    }
                                    session.Logout();
                                    session.CloseSession();
                                    return Utils.CreateJsonResult((int)TOKEN_RESULT.tkSuccess, "", null, null, null);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LOG("TokenHandle.ChangePIN", ex.Message);
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, ex.Message, null, null, null);
            }
            return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, "", null, null, null);
        }

        /// <summary>
        /// Parses hex two characters at a time from each even index, so "0a1B" gives { 0x0A, 0x1B
        /// }; letter case does not matter. An odd length such as "abc" throws at index 2, because
        /// Substring(2, 2) runs past the end; a non-hex pair throws FormatException.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }

        /// <summary>
        /// Arguments: library, user PIN, Base64 DER certificate, hex digest. Signs an existing
        /// digest; the data itself is not hashed here.
        /// </summary>
        public static String SignHash(JArray funcArgs)
        {
            String pkcs11Driver = null;
            String userPIN = null;
            String certbase64 = null;
            String hashHex = null;
            try
            {

                List<String> newfuncArgs = Utils.JArrayToArray(funcArgs);
                pkcs11Driver = newfuncArgs[0];
                userPIN = newfuncArgs[1];
                certbase64 = newfuncArgs[2];
                hashHex = newfuncArgs[3];

            }
            catch (Exception ex)
            {
                Utils.LOG("TokenHandle.SignHash", ex.Message);
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkInvalidParameters, ex.Message, null, null, null);
            }

            //------------------------------
            try
            {
                Utils.LOG("TokenHandle.SignHash", "data: " + hashHex);
                Utils.LOG("TokenHandle.SignHash", "certBase64: " + certbase64);
                // hashHex must already be the digest in hex; its bytes are signed as given.
                byte[] dataBytes = StringToByteArray(hashHex);

                // The signature comes back as a Base64 string; it is decoded as such below and
                // returned unchanged.
                String sig = Cms.SignHash(pkcs11Driver, userPIN, certbase64, dataBytes);
                Utils.LOG("TokenHandle.SignHash", "sig: " + sig);


                // The cast needs an RSA public key exposed as RSACryptoServiceProvider; otherwise
                // it throws and the catch returns tkFailed. Both VerifyHash calls treat dataBytes
                // as a SHA-256 digest with PKCS#1 v1.5 padding, and their outcomes are written to
                // the log.
                X509Certificate2 x509Cert = new X509Certificate2(Convert.FromBase64String(certbase64));
                RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)x509Cert.PublicKey.Key;
                bool result = rsa.VerifyHash(dataBytes, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(sig));
                bool result2 = rsa.VerifyHash(dataBytes, Convert.FromBase64String(sig), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

                Utils.LOG("TokenHandle.SignHash", "result2: " + result.ToString());
                Utils.LOG("TokenHandle.SignHash", "result3: " + result2.ToString());

                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkSuccess, "Signing successfully!", sig, null, null);
            }
            catch (Exception ex)
            {
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, ex.Message, null, null, null);
            }
        }

        /// <summary>
        /// Arguments: library, user PIN, Base64 certificate, Base64 XML. Returns the signed XML
        /// as Base64.
        /// </summary>
        public static String SignXML(JArray funcArgs)
        {
            String pkcs11Driver = null;
            String userPIN = null;
            String certbase64 = null;
            String xmlData = null;
            try
            {

                List<String> newfuncArgs = Utils.JArrayToArray(funcArgs);
                pkcs11Driver = newfuncArgs[0];
                userPIN = newfuncArgs[1];
                certbase64 = newfuncArgs[2];
                xmlData = newfuncArgs[3];

            }
            catch (Exception ex)
            {
                Utils.LOG("TokenHandle.SignXML", ex.Message);
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkInvalidParameters, ex.Message, null, null, null);
            }

            //------------------------------
            try
            {
                XmlSigner signer = new XmlSigner();
                // XmlSigner receives the decoded XML bytes together with library, PIN and
                // certificate; its signed output is Base64-encoded for both the log and the
                // result.
                byte[] signedXml = signer.Sign(pkcs11Driver, userPIN, certbase64, System.Convert.FromBase64String(xmlData));
                Utils.LOG("TokenHandle.SignXML", System.Convert.ToBase64String(signedXml));

                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkSuccess, "Signing successfully!", System.Convert.ToBase64String(signedXml), null, null);
            }
            catch (Exception ex)
            {
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, ex.Message, null, null, null);
            }
        }

        /// <summary>
        /// Arguments: library, token serial, certificate serial and Base64 PDF, then an optional
        /// signature location and library-open timeout. Finds the certificate on the token by
        /// serial, asks for the PIN in a modal PinDialog, and signs through Pdf.Sign. The PIN is
        /// not checked first, so a wrong PIN shows up as tkPinInvalid from the signing call.
        /// </summary>
        public static String SignPDF(JArray funcArgs)
        {
            Utils.LOG("TokenHandle.SignPDF", "Starting...");
            String pkcs11Driver = null;
            String tokenSerialNumber = null;
            String userPIN = null;
            String certbase64 = null;
            String pdfData = null;
            String certInfo = null;
            String sigLocation = null;
            // Default used when the sixth argument is missing or not a number.
            int pkcs11LibraryOpenTimeout = 1;
            try
            {

                List<String> newfuncArgs = Utils.JArrayToArray(funcArgs);
                pkcs11Driver = newfuncArgs[0];
                tokenSerialNumber = newfuncArgs[1];
                certInfo = newfuncArgs[2];
                pdfData = newfuncArgs[3];

            }
            catch (Exception ex)
            {
                Utils.LOG("TokenHandle.SignPDF", ex.Message);
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkInvalidParameters, ex.Message, null, null, null);
            }
            try
            {

                // Optional arguments are read in a separate try so their absence does not fail the
                // call. With five arguments, sigLocation is set and the timeout stays 1; with
                // four, sigLocation also stays null.
                List<String> newfuncArgs = Utils.JArrayToArray(funcArgs);
                sigLocation = newfuncArgs[4];
                pkcs11LibraryOpenTimeout = int.Parse(newfuncArgs[5]);

            }
            catch (Exception ex)
            {
                Utils.LOG("TokenHandle.SignPDF.SigLocation", ex.Message);
            }

            //------------------------------
            try
            {
                // GetCertBySerial throws when the certificate is not on the token, and the outer
                // catch returns that as tkFailed before any PIN prompt appears.
                certbase64 = Convert.ToBase64String(GetCertBySerial(pkcs11Driver, tokenSerialNumber, certInfo).GetRawCertData());


                // lay dua cua so che user pin
                Process current = Process.GetCurrentProcess();
                // This work runs on a separate thread after a 500 ms delay because ShowDialog
                // below blocks the calling thread until the dialog closes.
                Thread t1 = new Thread(() =>
                {
                    // Marked as background so it cannot keep the process alive.
                    Thread.CurrentThread.IsBackground = true;
                    Thread.Sleep(500);
                    ProcessManager.SetProcessAlwaysTop(current);
                });
                t1.Start();



                PinDialog dialog = new PinDialog();
                dialog.ShowDialog();
                userPIN = dialog.pin;
                // An empty or null PIN from the dialog ends the call as tkUserCancel, without
                // signing.
                if (string.IsNullOrEmpty(userPIN))
                {
                    return Utils.CreateJsonResult((int)TOKEN_RESULT.tkUserCancel, "User cancel!", null, null, null);
                }
                byte[] signedPdf = null;
                try
                {
                    signedPdf = Pdf.Sign(pkcs11Driver,
                                                          userPIN, certbase64, Convert.FromBase64String(pdfData),
                                                          sigLocation, pkcs11LibraryOpenTimeout);
                }
                catch (Exception ex)
                {
                    Utils.LOG("TokenHandle.SignPDF", "PDF Sign failed. ex: " + ex.Message);
                    // Only CKR_PIN_INCORRECT in the exception text maps to tkPinInvalid; every
                    // other failure is rethrown to the outer catch and returned as tkFailed.
                    if (ex.Message.Contains("CKR_PIN_INCORRECT"))
                    {
                        Utils.LOG("TokenHandle.SignPDF", "PDF Signing failed. ex: " + ex.Message);
                        return Utils.CreateJsonResult((int)TOKEN_RESULT.tkPinInvalid, ex.Message, null, null, null);
                    }
                    else
                    {
                        throw ex;
                    }
                }

                string pdf = Convert.ToBase64String(signedPdf);
                Utils.LOG("TokenHandle.SignPDF", "PDF Signing successfully. output: " + pdf);

                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkSuccess, "Signing successfully!", pdf, null, null);
            }
            catch (Exception ex)
            {
                Utils.LOG("TokenHandle.SignPDF", "PDF Signing failed. ex: " + ex.Message);
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, ex.Message, null, null, null);
            }
        }

        /// <summary>
        /// Number of wrong PIN entries GetUserPin accepts before giving up.
        /// </summary>
        private const int MAX_PIN_RETRY = 3;

        /*
         * tham số input:
         * - funcArgs[0]: PKCS#11 library
         * - funcArgs[1]: serial number (găm Usb Token) cần ký
         * - funcArgs[2]: chuỗi chứng thư số dạng p7b
         * - funcArgs[3]: Nội dụng cần ký dạng base64
         * - funcArgs[4]: vị trí hiển thị chữ ký
         * - funcArgs[5]: thời gian chờ mở thư viện PKCS#11
         */
        public static String SignPDFV2(JArray funcArgs)
        {
            // Unlike SignPDF, the certificate comes from the p7b argument instead of the token.
            // The PIN is verified against the token, with up to MAX_PIN_RETRY attempts, before
            // Pdf.SignV2 is called.
            Utils.LOG("TokenHandle.SignPDFV2", "Starting...");
            String pkcs11Driver = null;
            String tokenSerialNumber = null;
            String pin = null;
            String certbase64 = null;
            String pdfData = null;
            String certInfo = null;
            String sigLocation = null;
            int pkcs11LibraryOpenTimeout = 1;
            try
            {

                List<String> newfuncArgs = Utils.JArrayToArray(funcArgs);
                pkcs11Driver = newfuncArgs[0];
                tokenSerialNumber = newfuncArgs[1];
                certInfo = newfuncArgs[2];
                pdfData = newfuncArgs[3];

            }
            catch (Exception ex)
            {
                Utils.LOG("TokenHandle.SignPDFV2", ex.Message);
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkInvalidParameters, ex.Message, null, null, null);
            }

            try
            {

                List<String> newfuncArgs = Utils.JArrayToArray(funcArgs);
                sigLocation = newfuncArgs[4];
                pkcs11LibraryOpenTimeout = int.Parse(newfuncArgs[5]);

            }
            catch (Exception ex)
            {
                Utils.LOG("TokenHandle.SignPDFV2.SigLocation", ex.Message);
            }

            //------------------------------
            try
            {
                // Null when the p7b cannot be decoded or holds no end-user certificate; the value
                // is passed to Pdf.SignV2 as it is.
                certbase64 = GetCertBase64FromP7B(certInfo);
                // lay dua cua so che user pin
                int result = GetUserPin(pkcs11Driver, tokenSerialNumber, out pin);
                // GetUserPin returns 1 for a verified PIN, -1 for an empty entry and 0 after three
                // wrong attempts; both non-success codes are reported as tkUserCancel.
                if (result != 1)
                {
                    return Utils.CreateJsonResult((int)TOKEN_RESULT.tkUserCancel, "User cancel!", null, null, null);
                }
                byte[] signedPdf = null;
                try
                {
                    signedPdf = Pdf.SignV2(pkcs11Driver,
                                                          pin, certbase64, Convert.FromBase64String(pdfData),
                                                          sigLocation, pkcs11LibraryOpenTimeout);
                }
                catch (Exception ex)
                {
                    Utils.LOG("TokenHandle.SignPDFV2", "PDF Sign failed. ex: " + ex.Message);
                    // Even with the PIN already verified, a CKR_PIN_INCORRECT from signing still
                    // maps to tkPinInvalid, and every other error goes to the outer catch.
                    if (ex.Message.Contains("CKR_PIN_INCORRECT"))
                    {
                        Utils.LOG("TokenHandle.SignPDFV2", "PDF Signing failed. ex: " + ex.Message);
                        return Utils.CreateJsonResult((int)TOKEN_RESULT.tkPinInvalid, ex.Message, null, null, null);
                    }
                    else
                    {
                        throw ex;
                    }
                }

                string pdf = Convert.ToBase64String(signedPdf);
                Utils.LOG("TokenHandle.SignPDFV2", "PDF Signing successfully. output: " + pdf);

                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkSuccess, "Signing successfully!", pdf, null, null);
            }
            catch (Exception ex)
            {
                Utils.LOG("TokenHandle.SignPDFV2", "PDF Signing failed. ex: " + ex.Message);
                return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, ex.Message, null, null, null);
            }
        }

        /*
         * Hiển thị cửa sổ nhập mã Pin, tối đa 3 lần
         */
        private static int GetUserPin(String dllName, String tokenSerial, out string pin)
        {
            // Loops showing PinDialog and checking each entry with CheckUserPIN. Example: wrong,
            // wrong, correct returns 1 after two warning boxes; three wrong entries give three
            // warnings plus a final box and return 0; an empty entry at any point returns -1 at
            // once. pin holds the last entry on every return.
            pin = null;
            bool isUserPinCorrect = false;
            int nCount = 0;
            Process current;
            Thread t1;
            do
            {
                // A new raise-to-top thread is started for each dialog, as in SignPDF.
                current = Process.GetCurrentProcess();
                t1 = new Thread(() =>
                {
                    Thread.CurrentThread.IsBackground = true;
                    Thread.Sleep(500);
                    ProcessManager.SetProcessAlwaysTop(current);
                });
                t1.Start();
                PinDialog dialog = new PinDialog();
                dialog.ShowDialog();
                pin = dialog.pin;
                if (string.IsNullOrEmpty(pin))
                {
                    return -1;
                }
                // CheckUserPIN also returns false when the library cannot be loaded or no token
                // matches, and such a case counts here as a wrong attempt.
                if (CheckUserPIN(pin, dllName, tokenSerial))
                {
                    isUserPinCorrect = true;
                    return 1;
                }
                else
                {
                    //Tăng đếm số lần nhập pin được từng Usb. Trả về tối đa 3 lần
                    nCount = nCount + 1;
                    System.Windows.Forms.MessageBox.Show("Mã Pin không chính xác. Bạn đã nhập sai Pin " + nCount.ToString() + " lần!", "Cảnh báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            } while (isUserPinCorrect == false && nCount < MAX_PIN_RETRY);

            /* Nếu mã pin sai 3 lần*/
            if (isUserPinCorrect == false && nCount == MAX_PIN_RETRY)
            {
                System.Windows.Forms.MessageBox.Show("Vui lòng kiểm tra lại mã Pin trước khi tiếp tục!", "Cảnh báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }

            return 0;
        }

        /// <summary>
        /// Verifies a user PIN by logging in on the first matching token, or any token when
        /// tokenSerial is empty, and logging out again. Returns false on any exception, including a
        /// wrong PIN, a rejected library path or an unloadable library, and when no token matches.
        /// </summary>
        public static Boolean CheckUserPIN(String pin, String dllName, String tokenSerial)
        {
            TOKEN_PIN pinType = TOKEN_PIN.USER;

            try
            {
                using (IPkcs11Library pkcs11 = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, GetLibraryPath(dllName), AppType.SingleThreaded))
                {
                    // Display general information about library
                    ILibraryInfo libInfo = pkcs11.GetInfo();

                    Utils.LOG("TokenHandle.CheckLogin", "Library: " + dllName);
                    // Get list of available slots with a token present
                    foreach (ISlot slot in pkcs11.GetSlotList(SlotsType.WithTokenPresent))
                    {
                        // Get basic information about a slot such as slot manufacturer, flags, and hardware and firmware version
                        ISlotInfo slotInfo = slot.GetSlotInfo();
                        string tokenSerialNumber = slot.GetTokenInfo().SerialNumber;
                        if (slotInfo.SlotFlags.TokenPresent)
                        {
                            if (string.IsNullOrEmpty(tokenSerial) || (tokenSerialNumber.Trim().Equals(tokenSerial) || tokenSerialNumber.Trim().Replace("\0", string.Empty).Equals(tokenSerial)))
                            {
                                ITokenInfo tokenInfo = slot.GetTokenInfo();

                                // Open a session and resetPIN operations on tokens
                                using (ISession session = slot.OpenSession(SessionType.ReadWrite))
                                {
                                    if (pinType == TOKEN_PIN.SO)
                                    {
                                        session.Login(CKU.CKU_SO, Encoding.UTF8.GetBytes(pin));
                                    }
                                    else
                                    {
                                        session.Login(CKU.CKU_USER, Encoding.UTF8.GetBytes(pin));
                                    }
                                    session.Logout();
                                    session.CloseSession();
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LOG("TokenHandle.CheckUserPIN", ex.Message);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Decodes a possibly PEM-armoured PKCS#7 certificate bundle and returns the Base64 DER of
        /// the first certificate that IsEndUserCert accepts. Returns null when none qualifies, or,
        /// after logging, when decoding fails.
        /// </summary>
        private static String GetCertBase64FromP7B(String certP7b)
        {
            try
            {
                byte[] data = Convert.FromBase64String(certP7b.Replace("-----BEGIN PKCS7-----", "").Replace("-----END PKCS7-----", "").Replace("\r", "").Replace("\n", ""));
                SignedCms signedCms = new SignedCms();
                signedCms.Decode(data);
                foreach (var item in signedCms.Certificates)
                {
                    if (IsEndUserCert(item))
                    {
                        return Convert.ToBase64String(item.GetRawCertData());
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LOG("GetCertBase64FromP7B", ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Never logs in: pin only has to be non-empty, and the answer comes from the matching
        /// token's SO PIN flags. True means a matching token was found with none of the count-low,
        /// final-try or locked flags set; each set flag shows a warning and returns false.
        /// </summary>
        public static Boolean CheckSOPINLow(String dllName, String tokenSerial, String pin, TOKEN_PIN pinType)
        {
            if (string.IsNullOrEmpty(dllName) || string.IsNullOrEmpty(tokenSerial) || string.IsNullOrEmpty(pin))
            {
                Utils.LOG("TokenHandle.CheckLogin", "Parameters invalid");
                return false;
            }

            try
            {
                using (IPkcs11Library pkcs11 = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, GetLibraryPath(dllName), AppType.SingleThreaded))
                {
                    // Display general information about library
                    ILibraryInfo libInfo = pkcs11.GetInfo();

                    Utils.LOG("TokenHandle.CheckLogin", "Library: " + dllName);
                    // Get list of available slots with a token present
                    foreach (ISlot slot in pkcs11.GetSlotList(SlotsType.WithTokenPresent))
                    {
                        // Get basic information about a slot such as slot manufacturer, flags, and hardware and firmware version
                        ISlotInfo slotInfo = slot.GetSlotInfo();
                        string tokenSerialNumber = slot.GetTokenInfo().SerialNumber;
                        if (slotInfo.SlotFlags.TokenPresent)
                        {
                            if (string.IsNullOrEmpty(tokenSerial) || (tokenSerialNumber.Trim().Equals(tokenSerial) || tokenSerialNumber.Trim().Replace("\0", string.Empty).Equals(tokenSerial)))
                            {
                                ITokenInfo tokenInfo = slot.GetTokenInfo();

                                // The flags are tested in this order and the first one set
                                // decides; the first two share the same message.
                                if (tokenInfo.TokenFlags.SoPinCountLow)
                                {
                                    MessageBox.Show("Usb Token đã nhập sai SO PIN nhiều lần! Vui lòng liên hệ quản trị viên để được hỗ trợ!", "Cảnh báo!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                    return false;
                                }
                                if (tokenInfo.TokenFlags.SoPinFinalTry)
                                {
                                    MessageBox.Show("Usb Token đã nhập sai SO PIN nhiều lần! Vui lòng liên hệ quản trị viên để được hỗ trợ!", "Cảnh báo!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                    return false;
                                }
                                if (tokenInfo.TokenFlags.SoPinLocked)
                                {
                                    MessageBox.Show("Usb Token đã bị khoá SO PIN! Vui lòng liên hệ quản trị viên để được hỗ trợ!", "Cảnh báo!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                    return false;
                                }
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LOG("TokenHandle.CheckLogin", ex.Message);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Finds the token by serial without opening a session. It returns tkTokenFull, with a
        /// dialog, when free public memory is zero; tkSuccess otherwise; tkNotFound when no present
        /// token matches; and tkLoginFailed when loading or querying throws.
        /// </summary>
        public static CHECK_TOKEN CheckMemory(String dllName, String tokenSerial)
        {
            try
            {
                using (IPkcs11Library pkcs11 = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, GetLibraryPath(dllName), AppType.SingleThreaded))
                {
                    // Display general information about library
                    ILibraryInfo libInfo = pkcs11.GetInfo();

                    Utils.LOG("TokenHandle.CheckLogin", "Library: " + dllName);
                    // Get list of available slots with a token present
                    foreach (ISlot slot in pkcs11.GetSlotList(SlotsType.WithTokenPresent))
                    {
                        // Get basic information about a slot such as slot manufacturer, flags, and hardware and firmware version
                        ISlotInfo slotInfo = slot.GetSlotInfo();
                        string tokenSerialNumber = slot.GetTokenInfo().SerialNumber;
                        if (slotInfo.SlotFlags.TokenPresent)
                        {
                            if (string.IsNullOrEmpty(tokenSerial) || (tokenSerialNumber.Trim().Equals(tokenSerial) || tokenSerialNumber.Trim().Replace("\0", string.Empty).Equals(tokenSerial)))
                            {
                                // Only exactly zero counts as full; any other reported amount
                                // passes.
                                if (slot.GetTokenInfo().FreePublicMemory == 0)
                                {
                                    MessageBox.Show("Dung lượng Usb Token đã hết! Vui lòng xoá bớt dữ liệu!", "Cảnh báo!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                    return CHECK_TOKEN.tkTokenFull;
                                }
                                return CHECK_TOKEN.tkSuccess;
                            }
                        }
                    }
                    return CHECK_TOKEN.tkNotFound;
                }
            }
            catch (Exception ex)
            {
                Utils.LOG("TokenHandle.CheckLogin", ex.Message);
            }
            return CHECK_TOKEN.tkLoginFailed;
        }

        /// <summary>
        /// Maps a CHECK_TOKEN to a JSON result. Every branch, tkSuccess included, yields
        /// TOKEN_RESULT.tkFailed, since the callers here use it only after a check returned
        /// something other than tkSuccess. An unlisted value gives "Error".
        /// </summary>
        public static String GetTokenStatus(CHECK_TOKEN tkCheck)
        {
            switch (tkCheck)
            {
                case CHECK_TOKEN.tkNotFound:
                    return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, "Usb token not found", null, null, null);

                case CHECK_TOKEN.tkLoginFailed:
                    return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, "Login failed", null, null, null);

                case CHECK_TOKEN.tkSuccess:
                    return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, "Check token successfully", null, null, null);

                case CHECK_TOKEN.tkTokenFull:
                    return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, "Usb token memory is full", null, null, null);

            }
            return Utils.CreateJsonResult((int)TOKEN_RESULT.tkFailed, "Error", null, null, null);
        }

        /// <summary>
        /// Searches the certificate objects on matching tokens and returns the first whose serial
        /// equals certSerial, ignoring case. Unlike GetObjectCerts it throws instead of returning
        /// empty: on an empty certSerial, on any PKCS#11 or parsing error, and when nothing
        /// matches.
        /// </summary>
        public static X509Certificate2 GetCertBySerial(String pkcs11Driver, String tokenSerial, String certSerial)
        {
            try
            {
                if (string.IsNullOrEmpty(certSerial))
                {
                    throw new Exception("Cert Serial null");
                }
                using (IPkcs11Library pkcs11 = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, GetLibraryPath(pkcs11Driver), AppType.SingleThreaded))
                {
                    // Display general information about library
                    ILibraryInfo libInfo = pkcs11.GetInfo();
                    Utils.LOG(MethodBase.GetCurrentMethod().Name, "Library: " + pkcs11Driver);
                    // Get list of available slots with a token present
                    foreach (ISlot slot in pkcs11.GetSlotList(SlotsType.WithTokenPresent))
                    {
                        // Get basic information about a slot such as slot manufacturer, flags, and hardware and firmware version
                        ISlotInfo slotInfo = slot.GetSlotInfo();
                        string tokenSerialNumber = slot.GetTokenInfo().SerialNumber;
                        Utils.LOG(MethodBase.GetCurrentMethod().Name, "tokenSerialNumber: " + tokenSerialNumber);
                        if (slotInfo.SlotFlags.TokenPresent)
                        {
                            if (string.IsNullOrEmpty(tokenSerial) || (tokenSerialNumber.Trim().Equals(tokenSerial) || tokenSerialNumber.Trim().Replace("\0", string.Empty).Equals(tokenSerial)))
                            {
                                ITokenInfo tokenInfo = slot.GetTokenInfo();
                                Utils.LOG(MethodBase.GetCurrentMethod().Name, "Token present: " + tokenInfo.SerialNumber);
                                // Open a session and serte operations on tokens
                                using (ISession session = slot.OpenSession(SessionType.ReadOnly))
                                {
                                    List<IObjectAttribute> searchTemplate = new List<IObjectAttribute>();
                                    searchTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE));
                                    searchTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true));
                                    List<IObjectHandle> foundObjects = session.FindAllObjects(searchTemplate);

                                    foreach (IObjectHandle foundObject in foundObjects)
                                    {
                                        X509Certificate2 x509cert = new X509Certificate2(session.GetAttributeValue(foundObject, new List<CKA>() { CKA.CKA_VALUE, CKA.CKA_ID })[0].GetValueAsByteArray());
                                        // GetSerialNumberString gives hex digits, so certSerial
                                        // must be hex as well; lower-casing both sides makes
                                        // "0A1B" match "0a1b".
                                        if (x509cert.GetSerialNumberString().ToLower().Equals(certSerial.ToLower()))
                                        {
                                            // The session is closed explicitly before the early
                                            // return; the using block disposes it as well.
                                            session.CloseSession();
                                            return x509cert;
                                        }
                                    }
                                    session.CloseSession();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LOG(MethodBase.GetCurrentMethod().Name, ex.Message);
                // Errors are logged and passed on to the caller, including the empty-serial
                // exception thrown above.
                throw ex;
            }
            // Reached when every matching token was searched without a hit, or when no present
            // token matched the serial at all.
            string message = "Not found certificate with serial: " + certSerial;
            Utils.LOG(MethodBase.GetCurrentMethod().Name, message);
            throw new Exception(message);
        }


    }
}
