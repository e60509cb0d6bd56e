// Stand-in for Pkcs11RsaSignature of the package Pkcs11Interop.PDF, which is not served here: only the
// members this project calls, written from its callers. It signs a SHA-256 digest with a private key
// on a PKCS#11 token through Pkcs11Interop.
using System;
using System.Linq;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace Net.Pkcs11Interop.PDF
{
    public class Pkcs11RsaSignature : IDisposable
    {
        /// <summary>
        /// DER head of a PKCS#1 DigestInfo for SHA-256; the 32 bytes of the digest follow it.
        /// </summary>
        private static readonly byte[] Sha256DigestInfo = { 0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 };

        private IPkcs11Library _library;
        private ISession _session;
        private readonly IObjectHandle _privateKey;

        /// <summary>
        /// Takes over the library and the session, in which the user is logged in; Dispose closes both.
        /// </summary>
        public Pkcs11RsaSignature(IPkcs11Library library, ISession session, IObjectHandle privateKey)
        {
            _library = library;
            _session = session;
            _privateKey = privateKey;
        }

        /// <summary>
        /// PKCS#1 v1.5 signature of a SHA-256 digest, made on the token with CKM_RSA_PKCS.
        /// </summary>
        public byte[] SignHashSHA256(byte[] hash)
        {
            if (hash == null || hash.Length != 32)
            {
                throw new ArgumentException("A SHA-256 digest has 32 bytes");
            }
            IMechanism mechanism = _session.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS);
            return _session.Sign(mechanism, _privateKey, Sha256DigestInfo.Concat(hash).ToArray());
        }

        public void Dispose()
        {
            if (_session != null)
            {
                _session.Dispose();
                _session = null;
            }
            if (_library != null)
            {
                _library.Dispose();
                _library = null;
            }
        }
    }
}
