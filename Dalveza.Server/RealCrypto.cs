using System.IO;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO.Pem;

namespace Dalveza.Server
{
    /// <summary>
    /// Cryptography done in process, for when OpenSSL is missing.
    /// </summary>
    public static class RealCrypto
    {
        /// <summary>
        /// 2048-bit Diffie-Hellman parameters as PEM ("DH PARAMETERS", PKCS #3).
        /// </summary>
        public static string GenerateDhParams()
        {
            var generator = new DHParametersGenerator();
            generator.Init(2048, 80, new SecureRandom());
            var parameters = generator.GenerateParameters();
            var der = new DerSequence(new DerInteger(parameters.P), new DerInteger(parameters.G)).GetDerEncoded();
            using (var writer = new StringWriter())
            {
                new PemWriter(writer).WriteObject(new PemObject("DH PARAMETERS", der));
                return writer.ToString();
            }
        }
    }
}
