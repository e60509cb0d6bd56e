/*
 * Produces raw RSA signatures and reports them in Base64. SignHash signs a precomputed hash
 * through a PKCS#11 module selected by pkcs11Driver and unlocked with userPIN, and it throws on
 * bad input. Sign takes a JSON argument array of Base64 data and a Base64 certificate. It hashes
 * the data with SHA-1, finds the stored certificate with the same serial number and signs the hash
 * with its private key. Sign reports outcomes as JSON built by Utils.CreateJsonResult, with a
 * SIGN_RESULT value as the code.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.HighLevelAPI;
using CamsXmlSigLib.Token;
using Net.Pkcs11Interop.Common;
using System.Security.Cryptography;
using Net.Pkcs11Interop.PDF;

namespace BraleTro.Signature
{
    /// <summary>
    /// These values are cast to int and passed as the status code of Sign's JSON results. Negative
    /// means failure, 1 means success, and the other values name specific causes.
    /// </summary>
    public enum SIGN_RESULT
    {
        sigFailed = -1,
        sigInvalidParameters = 0,
        sigSuccess = 1,
        sigUserCancel = 2,
        sigNotFoundPrvKey = 3,
        sigBadInput = 4,
        sigNotFoundCert = 5
    }

    public class Cms
    {
        /// <summary>
        /// The hash bytes go to SignHashSHA256 unchanged, and nothing here checks their length. The
        /// certificate selects which key the PKCS#11 module uses.
        /// </summary>
        public static string SignHash(string pkcs11Driver, string userPIN, string certBase64, byte[] hash)
        {
            if (hash == null)
            {
                throw new Exception("Hash data is null");
            }
            if (string.IsNullOrEmpty(certBase64))
            {
                throw new Exception("Certificate is null");
            }

            //Read certificate
            X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(certBase64));
            if (cert == null)
            {
                throw new Exception("Can not parse x509certificate");
            }
            TokenHandle _pkcs11 = new TokenHandle();
            byte[] signHash;
            // The using block disposes the signature object, and with it the PKCS#11 session it
            // wraps, before the result is checked and encoded.
            using (Pkcs11RsaSignature signature = _pkcs11.GetPkcs11Rsa(pkcs11Driver, userPIN, cert))
            {
                signHash = signature.SignHashSHA256(hash);
            }
            if (signHash == null)
            {
                throw new Exception("Can not calculate signature");
            }
            return Convert.ToBase64String(signHash);
        }

        /// <summary>
        /// Expects at least two arguments. The first is the data in Base64 and the second is the
        /// signer certificate in Base64, and missing arguments return sigInvalidParameters.
        /// </summary>
        public static string Sign(JArray funcArgs)
        {
            var args = Utils.JArrayToArray(funcArgs);
            string data = null;
            string certBase64 = null;

            try
            {
                data = args[0];//data sign
                certBase64 = args[1];//cert
            }
            catch (Exception ex)
            {
                Utils.LOG("Cms.Sign", ex.Message);
                return Utils.CreateJsonResult((int)SIGN_RESULT.sigInvalidParameters, ex.Message, null, null, null);
            }

            if (string.IsNullOrEmpty(data) || string.IsNullOrEmpty(certBase64))
            {
                Utils.LOG("Cms.Sign", "Data or certbase64 null or empty");
                return Utils.CreateJsonResult((int)SIGN_RESULT.sigInvalidParameters, "Data or certbase64 null or empty", null, null, null);
            }

            try
            {
                byte[] message = null;
                try
                {
                    // SHA-1 is applied to the decoded bytes, not the Base64 text. Data that is not
                    // valid Base64 lands in this catch and returns sigInvalidParameters.
                    SHA1Managed sHA1Managed = new SHA1Managed();
                    message = sHA1Managed.ComputeHash(Convert.FromBase64String(data));
                }
                catch (Exception e)
                {
                    Utils.LOG("Cms.Sign", e.Message);
                    return Utils.CreateJsonResult((int)SIGN_RESULT.sigInvalidParameters, "Data invalid. " + e.Message, null, null, null);
                }
                if (message != null)
                {
                    X509Certificate2 lastX509 = null;
                    try
                    {
                        lastX509 = new X509Certificate2(Convert.FromBase64String(certBase64));
                    }
                    catch (Exception e)
                    {
                        Utils.LOG("Cms.Sign", e.Message);
                        return Utils.CreateJsonResult((int)SIGN_RESULT.sigNotFoundCert, "X509Cert invalid. " + e.Message, null, null, null);
                    }

                    // Only the serial number of the supplied certificate is used to find a stored
                    // certificate. Its private key, not anything in the supplied bytes, performs
                    // the signing.
                    X509Certificate2 storeCert = new Certificate.CertHandle().GetCertificate(lastX509.GetSerialNumberString());
                    if (storeCert == null)
                    {
                        return Utils.CreateJsonResult((int)SIGN_RESULT.sigNotFoundCert, "Not fond", null, null, null);
                    }
                    if (storeCert.PrivateKey == null)
                    {
                        return Utils.CreateJsonResult((int)SIGN_RESULT.sigNotFoundPrvKey, "Not found private key", null, null, null);
                    }
                    try
                    {
                        // Signs the SHA-1 digest with the OID mapped from "SHA1", so the result is
                        // a raw PKCS#1 signature and not a CMS structure. The cast requires a
                        // CryptoAPI RSA key.
                        byte[] signature = ((RSACryptoServiceProvider)storeCert.PrivateKey).SignHash(message, CryptoConfig.MapNameToOID("SHA1"));
                        string xml = Convert.ToBase64String(signature);
                        return Utils.CreateJsonResult((int)SIGN_RESULT.sigSuccess, "Sign success", xml, null, null);
                    }
                    catch (Exception ex)
                    {
                        Utils.LOG("Cms.Sign", ex.Message);
                        // Cancellation is recognised only by these message texts. Any other
                        // signing exception, including a failed cast, is logged and then reaches
                        // the final "Unknown exception" result.
                        if (ex.Message.Contains("action was cancelled by the user") || ex.Message.Contains("Unspecified error"))
                        {
                            return Utils.CreateJsonResult((int)SIGN_RESULT.sigUserCancel, "User cancel", null, null, null);
                        }
                    }
                }
                else
                {
                    Utils.LOG("Cms.Sign", "Can not get hash");
                    return Utils.CreateJsonResult((int)SIGN_RESULT.sigInvalidParameters, "Can not get hash from original data", null, null, null);
                }

            }
            catch (Exception e)
            {
                Utils.LOG("Cms.Sign", e.Message);
                return Utils.CreateJsonResult((int)SIGN_RESULT.sigFailed, e.Message, null, null, null);
            }
            return Utils.CreateJsonResult((int)SIGN_RESULT.sigFailed, "Unknown exception", null, null, null);
        }
    }
}
