using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.PDF;

namespace CamsXmlSigLib.Token
{
    public class TokenHandle
    {
        /// <summary>
        /// Opens the PKCS#11 library, logs the user in with userPIN on each initialised token until
        /// one holds the RSA private key whose modulus is the certificate's, and returns the signer
        /// for that key. Throws the last login error (a wrong PIN gives CKR_PIN_INCORRECT), or an
        /// error saying no key was found.
        /// </summary>
        public Pkcs11RsaSignature GetPkcs11Rsa(string pkcs11Driver, string userPIN, X509Certificate2 cert)
        {
            byte[] modulus = ((RSA)cert.PublicKey.Key).ExportParameters(false).Modulus;
            Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
            IPkcs11Library library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, pkcs11Driver, AppType.SingleThreaded);
            Exception error = new Exception("Not found private key of certificate: " + cert.Subject);
            try
            {
                foreach (ISlot slot in library.GetSlotList(SlotsType.WithTokenPresent))
                {
                    if (!slot.GetTokenInfo().TokenFlags.TokenInitialized)
                    {
                        continue;
                    }
                    ISession session = slot.OpenSession(SessionType.ReadOnly);
                    try
                    {
                        session.Login(CKU.CKU_USER, userPIN);
                        List<IObjectHandle> keys = session.FindAllObjects(new List<IObjectAttribute>()
                        {
                            factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                            factories.ObjectAttributeFactory.Create(CKA.CKA_MODULUS, modulus)
                        });
                        if (keys.Count > 0)
                        {
                            return new Pkcs11RsaSignature(library, session, keys[0]);
                        }
                    }
                    catch (Pkcs11Exception ex)
                    {
                        error = ex;
                    }
                    session.Dispose();
                }
            }
            catch
            {
                library.Dispose();
                throw;
            }
            library.Dispose();
            throw error;
        }
    }
}
