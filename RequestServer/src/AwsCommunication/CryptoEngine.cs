/*
 * Encrypts text to Base64 and decrypts Base64 back to text for CryptoFile, keyed by a string. AES
 * runs in CBC mode with PKCS7 padding and a 256-bit key made from the SHA-256 hash of the key's
 * UTF-8 bytes. Each Encrypt draws a new IV and writes it in front of the cipher text, and Decrypt
 * reads it from there. A wrong key makes Decrypt throw or give other text.
 */
namespace RequestServer.AwsCommunication {
  using System;
  using System.Security.Cryptography;
  using System.Text;

  public class CryptoEngine : DisposableObject {
    public enum AlgorithmType {
      None,
      AES
    }

    readonly SymmetricAlgorithm m_Algorithm;

    public CryptoEngine(AlgorithmType algorithm, string key) {
      if (algorithm != AlgorithmType.AES) {
        throw new NotSupportedException(algorithm.ToString());
      }
      m_Algorithm = Aes.Create();
      using (var sha = SHA256.Create()) {
        m_Algorithm.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
      }
    }

    public string Encrypt(string text) {
      m_Algorithm.GenerateIV();
      var iv = m_Algorithm.IV;
      var plain = Encoding.UTF8.GetBytes(text);
      using (var encryptor = m_Algorithm.CreateEncryptor()) {
        var cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
        var data = new byte[iv.Length + cipher.Length];
        iv.CopyTo(data, 0);
        cipher.CopyTo(data, iv.Length);
        return Convert.ToBase64String(data);
      }
    }

    public string Decrypt(string base64Text) {
      var data = Convert.FromBase64String(base64Text);
      var iv = new byte[m_Algorithm.BlockSize / 8];
      Array.Copy(data, iv, iv.Length);
      using (var decryptor = m_Algorithm.CreateDecryptor(m_Algorithm.Key, iv)) {
        return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length));
      }
    }

    protected override void Cleanup() {
      m_Algorithm?.Dispose();
    }
  }
}
