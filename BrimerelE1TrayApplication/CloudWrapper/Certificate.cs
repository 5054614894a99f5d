using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace Brimerel.E1.CloudWrapper
{
    /// <summary>
    /// Certificate helpers: the registration token and X509 certificates from PEM.
    /// </summary>
    public static class Certificate
    {
        /// <summary>
        /// Derives the device-connect authorization token: the device type and model (base64) and an HMAC-SHA256,
        /// keyed with <paramref name="secret"/>, of the claim certificate <paramref name="pemBytes"/> (base64).
        /// </summary>
        public static string GetAuthorizationToken(string type, string model, byte[] pemBytes, string secret)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
            {
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(type + ":" + model)) + "." +
                    Convert.ToBase64String(hmac.ComputeHash(pemBytes));
            }
        }

        /// <summary>
        /// Creates an X509Certificate2 holding its private key from a PEM certificate and a PEM private key
        /// (PKCS#1 or PKCS#8). The result can be exported as PFX.
        /// </summary>
        public static X509Certificate2 Create(byte[] certificate, byte[] privateKey)
        {
            Org.BouncyCastle.X509.X509Certificate cert = (Org.BouncyCastle.X509.X509Certificate)ReadPem(certificate);
            object keyObject = ReadPem(privateKey);
            AsymmetricKeyParameter key = (keyObject as AsymmetricCipherKeyPair)?.Private ?? (AsymmetricKeyParameter)keyObject;

            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("certificate", new AsymmetricKeyEntry(key), new[] { new X509CertificateEntry(cert) });
            string password = Guid.NewGuid().ToString("N");
            using (MemoryStream pfx = new MemoryStream())
            {
                store.Save(pfx, password.ToCharArray(), new SecureRandom());
                return new X509Certificate2(pfx.ToArray(), password, X509KeyStorageFlags.Exportable);
            }
        }

        private static object ReadPem(byte[] pem)
        {
            using (StreamReader reader = new StreamReader(new MemoryStream(pem)))
            {
                return new PemReader(reader).ReadObject();
            }
        }
    }
}
