/*
 * Checks a signed OpenPGP file against the configured public keys and yields its text.
 * VerifyFileAndGetMessage runs the synchronous Verify on the thread pool and turns every exception
 * into a logged null. Verify reads the packets in the order one-pass signature, literal data,
 * signature list. FindPublicKey supplies the key named by the one-pass packet.
 */
using log4net;
using DraraRel.WindowsAgent.Configurations;
using Org.BouncyCastle.Bcpg.OpenPgp;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Security
{
    /// <summary>
    /// Verifies an OpenPGP signed message (armored or binary, compressed or not, as made by
    /// "gpg --sign") against the configured public keys and returns its literal text. Any failure
    /// (unknown signer, bad signature, unreadable file) is logged and gives null, which Client
    /// treats as an invalid message.
    /// </summary>
    public class PgpEncryptor : IPgpEncryptor
    {
        private readonly ILog _logger;
        private readonly IConfiguration _configuration;

        public PgpEncryptor(ILog logger, IConfiguration configuration)
        {
            _logger = logger;
            _configuration = configuration;
        }

        public async Task<string> VerifyFileAndGetMessage(string file)
        {
            try
            {
                // Exceptions thrown inside the task, including a failed cast on an unexpected
                // packet type, surface at the await and land in the catch.
                return await Task.Run(() =>
                {
                    using (var stream = File.OpenRead(file))
                    {
                        return Verify(stream);
                    }
                });
            }
            catch (Exception exception)
            {
                _logger.Error($"PGP verification of '{file}' failed: {exception.Message}");
                return null;
            }
        }

        private string Verify(Stream stream)
        {
            // GetDecoderStream detects ASCII armor, so armored and binary input take the same
            // path.
            var factory = new PgpObjectFactory(PgpUtilities.GetDecoderStream(stream));
            var pgpObject = factory.NextPgpObject();

            if (pgpObject is PgpCompressedData compressedData)
            {
                // A compressed packet wraps the rest of the message, so reading goes on from a
                // factory over its decompressed stream.
                factory = new PgpObjectFactory(compressedData.GetDataStream());
                pgpObject = factory.NextPgpObject();
            }

            if (pgpObject is not PgpOnePassSignatureList onePassSignatures)
                throw new PgpException("not a signed message");

            // Only the first one-pass signature is used.
            var onePassSignature = onePassSignatures[0];
            var publicKey = FindPublicKey(onePassSignature.KeyId)
                ?? throw new PgpException($"no configured public key {onePassSignature.KeyId:X16}");

            // The literal data is read to its end before the signature list that follows it in the
            // same stream; its bytes are kept both to feed the check and to be returned.
            var literalData = (PgpLiteralData)factory.NextPgpObject();
            byte[] message;
            using (var content = new MemoryStream())
            {
                literalData.GetInputStream().CopyTo(content);
                message = content.ToArray();
            }

            onePassSignature.InitVerify(publicKey);
            onePassSignature.Update(message);

            var signatures = (PgpSignatureList)factory.NextPgpObject();
            // The one-pass packet is checked against the first signature of the trailing list.
            if (!onePassSignature.Verify(signatures[0]))
                throw new PgpException($"bad signature by key {onePassSignature.KeyId:X16}");

            _logger.Debug($"PGP signature by key {onePassSignature.KeyId:X16} verified");
            return Encoding.UTF8.GetString(message);
        }

        /// <summary>
        /// Each configured entry is one armored public key block.
        /// </summary>
        private PgpPublicKey FindPublicKey(long keyId)
        {
            // Blocks are parsed in configured order, and only until one holds the key id. A block
            // that fails to parse before that throws, so verification gives null. The keys are
            // parsed anew on every call.
            return _configuration.PgpPublicKeys
                .Select(key => new PgpPublicKeyRingBundle(PgpUtilities.GetDecoderStream(new MemoryStream(Encoding.ASCII.GetBytes(key)))))
                .Select(bundle => bundle.GetPublicKey(keyId))
                .FirstOrDefault(key => key != null);
        }
    }
}
