using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using CamsXmlSigLib.Token;
using Net.Pkcs11Interop.PDF;

namespace CamsXmlSigLib
{
    public class XmlSigner
    {
        /// <summary>
        /// Returns the XML with an enveloped signature (RSA-SHA256) of the whole document, made by
        /// the token key of the certificate, which goes in KeyInfo.
        /// </summary>
        public byte[] Sign(string pkcs11Driver, string userPIN, string certBase64, byte[] xml)
        {
            X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(certBase64));
            XmlDocument doc = new XmlDocument() { PreserveWhitespace = true };
            doc.Load(new MemoryStream(xml));
            using (Pkcs11RsaSignature signature = new TokenHandle().GetPkcs11Rsa(pkcs11Driver, userPIN, cert))
            {
                SignedXml signedXml = new SignedXml(doc) { SigningKey = new TokenRsa(signature, cert) };
                signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
                Reference reference = new Reference("") { DigestMethod = SignedXml.XmlDsigSHA256Url };
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                signedXml.AddReference(reference);
                signedXml.KeyInfo.AddClause(new KeyInfoX509Data(cert));
                signedXml.ComputeSignature();
                doc.DocumentElement.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
            }
            return Encoding.UTF8.GetBytes(doc.OuterXml);
        }

        /// <summary>
        /// The token key as an RSA for SignedXml. .NET Framework hands it the SHA-256 digest
        /// (SignHash); Mono hands it the PKCS#1 block that holds the digest (DecryptValue), and
        /// signing that digest on the token gives the same signature.
        /// </summary>
        private class TokenRsa : RSA
        {
            private readonly Pkcs11RsaSignature _signature;
            private readonly RSAParameters _publicKey;

            public TokenRsa(Pkcs11RsaSignature signature, X509Certificate2 cert)
            {
                _signature = signature;
                _publicKey = ((RSA)cert.PublicKey.Key).ExportParameters(false);
                KeySizeValue = _publicKey.Modulus.Length * 8;
            }

            public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
            {
                return _signature.SignHashSHA256(hash);
            }

            public override byte[] DecryptValue(byte[] rgb)
            {
                byte[] hash = new byte[32];
                Array.Copy(rgb, rgb.Length - hash.Length, hash, 0, hash.Length);
                return _signature.SignHashSHA256(hash);
            }

            public override RSAParameters ExportParameters(bool includePrivateParameters)
            {
                if (includePrivateParameters)
                {
                    throw new CryptographicException("The private key stays on the token");
                }
                return _publicKey;
            }

            public override void ImportParameters(RSAParameters parameters)
            {
                throw new NotSupportedException();
            }
        }
    }
}
