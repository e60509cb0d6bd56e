/*
 * Turns one JSON request string into one reply string of the form "result*callback". Handle parses
 * the request with JsonHandle.ConvertStringToObject and reads functionID, args and funcCallback.
 * It checks a license gate, then dispatches args to the Cms, TokenHandle or CamsSigner method
 * picked by functionID. The gate reads static state (IsLicenseChecked, DomainLicensChecked,
 * domain) that CamsSigner.SetLicenseKey updates. So for a given domain, a successful license call
 * (function 2) must come before any function other than 2, 3 or 4 is served.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using BraleTro.License;
using BraleTro.Signature;
using BraleTro.Token;

namespace BraleTro
{
    public class CamsHandle
    {
        /// <summary>
        /// Key names read from the request object; they must match the sender's JSON exactly.
        /// </summary>
        private static readonly String FUNC_ID = "functionID";
        private static readonly String FUNC_CALLBACK = "funcCallback";
        private static readonly String FUNC_ARGS = "args";

        /// <summary>
        /// Codes written into the "code" field by Utils.CreateJsonResult; RESULT_FAILED also seeds
        /// functionID before parsing.
        /// </summary>
        internal const int RESULT_FAILED = -1;
        internal const int RESULT_SUCCESS = 1;

        /// <summary>
        /// Function IDs compared with the request's functionID. IDs 2, 3 and 4 pass the license
        /// gate, and IDs 9 and 12 reach the same handler.
        /// </summary>
        private const int FUNCTION_SIGN = 0;
        private const int FUNCTION_SIGN_HASH = 1;
        private const int FUNCTION_SET_LICENSE = 2;
        private const int FUNCTION_GET_LICENSE = 3;
        private const int FUNCTION_GET_VERSION = 4;
        private const int FUNCTION_TOKEN_INFO = 5;
        private const int FUNCTION_CERT_INFO = 6;
        private const int FUNCTION_INIT_TOKEN = 7;
        private const int FUNCTION_UN_LOCK_TOKEN = 8;
        private const int FUNCTION_GEN_KP = 9;
        private const int FUNCTION_IMPORT_CERTIFICATE = 10;
        private const int FUNCTION_GEN_CSR_WITH_EXIST_PUBKEY = 11;
        private const int FUNCTION_GEN_KP1 = 12;
        private const int FUNCTION_CHANGE_PIN = 13;
        private const int FUNCTION_CHECK_LOGIN = 14;
        private const int FUNCTION_SIGN_XML = 15;
        private const int FUNCTION_SIGN_PDF = 16;
        private const int FUNCTION_IMPORT_CERTIFICATE_V2 = 17;
        private const int FUNCTION_SIGN_PDF_V2 = 18;

        /// <summary>
        /// Set to true by CamsSigner.SetLicenseKey after a license is accepted. Being static, it
        /// applies to every later call in the process.
        /// </summary>
        public static bool IsLicenseChecked { get; set; }
        /// <summary>
        /// Domains for which a license was accepted; Handle tests the current domain against it
        /// with an exact, case-sensitive Contains.
        /// </summary>
        public static List<String> DomainLicensChecked = new List<String>();
        /// <summary>
        /// Domain of the current request as used by the gate; the value "*" passes without being in
        /// DomainLicensChecked, once IsLicenseChecked is true.
        /// </summary>
        public static String domain = "";
        
        /// <summary>
        /// Reply for function 4; an AppSettings "Version" entry overwrites it, and the overwrite
        /// stays for later calls.
        /// </summary>
        private static String VERSION = "1.0.0.0";

        public static String Handle(String text)
        {
            JObject json = null;
            int functionID = RESULT_FAILED;
            JArray args = null;
            // Default callback name, so replies to unparseable requests still name a callback.
            String funcCallback = "getLastError";
            String result = "";
            try
            {
                json = JsonHandle.ConvertStringToObject<JObject>(text);
                // ConvertStringToObject logs and returns null instead of throwing when the text is
                // not valid JSON.
                if (json == null)
                {
                    Utils.LOG("Cams.Handle", "Can not parse json");
                    result = Utils.CreateJsonResult(RESULT_FAILED, "Can not parse json");
                    return result + "*" + funcCallback;
                }

                // A wrong-typed value makes these reads throw into the catch below. funcCallback
                // is read last, so if the earlier reads fail, the reply still uses "getLastError".
                functionID = json[FUNC_ID].Value<int>();
                args = json[FUNC_ARGS].Value<JArray>();
                funcCallback = json[FUNC_CALLBACK].Value<String>();
            }
            catch (Exception e)
            {
                Utils.LOG("Cams.Handle", e.Message);
                result = Utils.CreateJsonResult(RESULT_FAILED, "Can not parse json");
                return result + "*" + funcCallback;
            }
            // check về license, chưa có license chỉ cho phép 2 -> 4
            if (!IsLicenseChecked || domain == null || (!DomainLicensChecked.Contains(domain) && !domain.Equals("*")))
            {
                if (!functionID.Equals(FUNCTION_GET_LICENSE) && !functionID.Equals(FUNCTION_SET_LICENSE) && !functionID.Equals(FUNCTION_GET_VERSION))
                {
                    result = Utils.CreateJsonResult(RESULT_FAILED, "License not set for: " + domain);
                    Utils.LOG("Cams.Handle", "License not set for: " + domain);
                    return result + "*" + funcCallback;
                }
            }

            // xử lí cái function tương ứng
            switch (functionID)
            {
                case FUNCTION_SIGN: // ky du lieu
                    result = Cms.Sign(args);
                    break;
                case FUNCTION_SIGN_HASH: // ky du lieu - dang hash
                    result = TokenHandle.SignHash(args);
                    break;
                case FUNCTION_SET_LICENSE: // cau hinh license plugin
                    result = CamsSigner.SetLicenseKey(args);
                    break;
                case FUNCTION_GET_LICENSE: // kiem tra plugin có được cấu hình bản quyền
                    // Returns the constant "1"; since ID 3 bypasses the gate, the reply is the
                    // same whether or not a license was set.
                    result = "1";
                    break;
                case FUNCTION_GET_VERSION: // lay ra version cua plugin
                    // The setting is read again on every call, so a changed config value is picked
                    // up without restarting.
                    if (ConfigurationManager.AppSettings["Version"] != null)
                    {
                        VERSION = ConfigurationManager.AppSettings["Version"];
                    }
                    result = VERSION;
                    break;
                case FUNCTION_TOKEN_INFO: // lay info cua token
                    result = TokenHandle.GetTokenInfo(args);
                    break;
                case FUNCTION_CERT_INFO: // lay info cua cert
                    result = TokenHandle.GetCertInfo(args);
                    break;

                // Both key-pair IDs share one handler; TokenHandle.GenKeyPairs gets the same args
                // either way.
                case FUNCTION_GEN_KP: // tao keypair trên token
                case FUNCTION_GEN_KP1:
                    result = TokenHandle.GenKeyPairs(args);
                    break;
                case FUNCTION_GEN_CSR_WITH_EXIST_PUBKEY: // tao CSR voi key co san
                    result = TokenHandle.GenCSRWithExistKey(args);
                    break;
                case FUNCTION_IMPORT_CERTIFICATE: // import CTS vao token
                    result = TokenHandle.ImportCertificate(args);
                    break;
                case FUNCTION_IMPORT_CERTIFICATE_V2: // import CTS vao token (v2)
                    result = TokenHandle.ImportCertificatev2(args);
                    break;
                case FUNCTION_INIT_TOKEN: // khoi tao token
                    result = TokenHandle.InitToken(args);
                    break;
                case FUNCTION_UN_LOCK_TOKEN: // mo khoa token
                    result = TokenHandle.UnlockToken(args);
                    break;
                case FUNCTION_CHANGE_PIN: // doi PIN
                    result = TokenHandle.ChangePIN(args);
                    break;
                case FUNCTION_CHECK_LOGIN: // login token kiem tra xac thuc
                    result = TokenHandle.CheckLogin(args);
                    break;
                case FUNCTION_SIGN_XML: // ky XML
                    result = TokenHandle.SignXML(args);
                    break;
                case FUNCTION_SIGN_PDF: // ky PDF
                    result = TokenHandle.SignPDF(args);
                    break;
                case FUNCTION_SIGN_PDF_V2: // ky PDF (v2)
                    result = TokenHandle.SignPDFV2(args);
                    break;
            }
            
            return result + "*" + funcCallback;
        }
    }
}
