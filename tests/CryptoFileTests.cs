/*
 * Checks that CryptoFile's AES round trip through a temp file hides the text on disk and gives it
 * back only under the same key string.
 */
using System.IO;
using RequestServer.AwsCommunication;
using Xunit;

namespace PCAgent.Tests
{
    public class CryptoFileTests
    {
        [Fact]
        public void EncryptedFileDecryptsOnlyWithItsKey()
        {
            var path = Path.GetTempFileName();
            var text = "{\"PrivateKey\":\"k\",\"Certification\":\"c\",\"EndPoint\":\"localhost\"}";

            Assert.True(CryptoFile.OutputEncryptedFile(CryptoFile.EncryptData(CryptoEngine.AlgorithmType.AES, "agent-1", text), path));

            Assert.NotEqual(text, File.ReadAllText(path));
            Assert.Equal(text, CryptoFile.DecryptFileData(CryptoEngine.AlgorithmType.AES, "agent-1", path));
            // Decrypting with a different key string must not reproduce the original text.
            Assert.NotEqual(text, CryptoFile.DecryptFileData(CryptoEngine.AlgorithmType.AES, "agent-2", path));
            File.Delete(path);
        }
    }
}
