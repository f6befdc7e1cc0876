/*
 * Turns a JSON file into encrypted bytes and back, using CryptoEngine for the cipher work.
 * EncryptFileData reads the file, rewrites it as compact JSON and passes it to EncryptData.
 * EncryptData treats the engine's output as Base64 and returns the decoded raw bytes, which
 * OutputEncryptedFile writes to disk. DecryptFileData reads those raw bytes, re-encodes them as
 * Base64 for CryptoEngine.Decrypt, and needs the same algorithm and key. Every method catches all
 * exceptions, so a failure shows up as null, an empty string or false rather than an exception.
 */
namespace RequestServer.AwsCommunication {
  using System;
  using System.IO;
  using System.Linq;

  using Newtonsoft.Json;


  public static class CryptoFile {
    public static byte[] EncryptFileData(CryptoEngine.AlgorithmType algorithm, string key, string filePath) {
      var serializedData = string.Empty;
      var encData = (byte[])null;
      try {
        using (var sr = new StreamReader(filePath)) {
          serializedData = sr.ReadToEnd();
          // Deserializing to a generic object and writing it back with Formatting.None drops
          // indentation and line breaks, so the payload that gets encrypted is compact JSON. Text
          // that is not valid JSON throws here, and the method then returns null.
          serializedData = JsonConvert.SerializeObject(JsonConvert.DeserializeObject(serializedData), Formatting.None);
        }
        encData = CryptoFile.EncryptData(algorithm, key, serializedData);
      } catch {
      }
      return encData;
    }


    public static byte[] EncryptData(CryptoEngine.AlgorithmType algorithm, string key, string data) {
      var encData = (byte[])null;
      try {
        // Null is returned when data or key is null or empty, or when algorithm is None. No
        // CryptoEngine is created in those cases.
        if (!string.IsNullOrEmpty(data) && !string.IsNullOrEmpty(key) && algorithm != CryptoEngine.AlgorithmType.None) {
          using (var ce = new CryptoEngine(algorithm, key)) {
            var encBase64Data = ce.Encrypt(data);
            if (!string.IsNullOrEmpty(encBase64Data)) {
              // The engine's string result is decoded from Base64, so callers get raw cipher
              // bytes, not text.
              encData = System.Convert.FromBase64String(encBase64Data);
            }
          }
        }
      } catch {
      }
      return encData;
    }


    public static string DecryptFileData(CryptoEngine.AlgorithmType algorithm, string key, string filePath) {
      var decData = string.Empty;
      var encBase64Data = string.Empty;
      var encData = (byte[])null;
      try {
        using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read)) {
          using (var br = new BinaryReader(fs)) {
            encData = new byte[br.BaseStream.Length];
            br.Read(encData, 0, (int)br.BaseStream.Length);
            // The bytes are re-encoded as Base64 because Decrypt takes the same form that Encrypt
            // produced. A zero-length file gives an empty string, which skips decryption and
            // returns empty.
            encBase64Data = System.Convert.ToBase64String(encData);
          }
        }
        if (!string.IsNullOrEmpty(encBase64Data) && !string.IsNullOrEmpty(key) && algorithm != CryptoEngine.AlgorithmType.None) {
          using (var ce = new CryptoEngine(algorithm, key)) {
            decData = ce.Decrypt(encBase64Data);
          }
        }
      } catch {
      }
      return decData;
    }


    public static bool OutputEncryptedFile(byte[] encData, string filePath) {
      try {
        // FileMode.Create overwrites an existing file. A null encData makes Count throw, and the
        // catch turns that into false.
        using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write)) {
          using (var bw = new BinaryWriter(fs)) {
            bw.Write(encData, 0, encData.Count());
          }
        }
        return true;
      } catch {
        return false;
      }
    }


  }
}
