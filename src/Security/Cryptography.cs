/*
 * Encrypts a string with AES under a key derived from a passphrase, and decrypts it back. Both
 * methods hash the UTF-8 passphrase with SHA-512 and keep the first 24 bytes as a 192-bit AES key,
 * so the same passphrase always yields the same key. Encrypt writes the IV in front of the
 * ciphertext, and Decrypt reads that prefix back, so both methods depend on this shared layout.
 */
using System.Security.Cryptography;
using System.Text;
using EvveBex.IdentityBridge.Agent.Utilities;

namespace EvveBex.IdentityBridge.Agent.Security;

internal class Cryptography
{
    public static byte[] Encrypt(string value, string key)
    {
        // An empty string is rejected like null, so an empty value can never be encrypted.
        if (string.IsNullOrEmpty(value)) throw new ArgumentNullException(nameof(value));
        if (string.IsNullOrEmpty(key)) throw new ArgumentNullException(nameof(key));

        var keyData = Encoding.UTF8.GetBytes(key);

        // must be exactly 24 bytes
        using var shaAlgorithm = SHA512.Create();
        var secretData = new byte[24];
        var secretHashed = shaAlgorithm.ComputeHash(keyData);
        // Keeps the first 24 of the 64 hash bytes.
        Buffer.BlockCopy(secretHashed, 0, secretData, 0, 24);
        
        var byteValue = Encoding.UTF8.GetBytes(value);
        
        using var aesAlgorithm = Aes.Create();
        aesAlgorithm.Key = secretData;
        // Aes.Create generates a fresh random IV, so encrypting the same value twice gives
        // different output. The default mode is CBC with PKCS7 padding.
        using var cryptoTransform = aesAlgorithm.CreateEncryptor(aesAlgorithm.Key, aesAlgorithm.IV);
        using MemoryStream memoryStream = new MemoryStream();
        using CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write);
        using MemoryStream valueStream = new MemoryStream(byteValue);
        
        valueStream.CopyTo(cryptoStream);
        
        valueStream.Dispose();
        // Disposing the CryptoStream writes the final padded block into memoryStream, so it must
        // happen before ToArray.
        cryptoStream.Dispose();
        var encrypted = memoryStream.ToArray();

        // ensure the initialization vector will be available for decryption
        var output = new byte[aesAlgorithm.IV.Length + encrypted.Length];
        // The output is the 16-byte IV followed by the ciphertext. A 5-byte value pads to 16
        // bytes, giving 32 bytes in all.
        Array.ConstrainedCopy(aesAlgorithm.IV, 0, output, 0, aesAlgorithm.IV.Length);
        Array.ConstrainedCopy(encrypted, 0, output, aesAlgorithm.IV.Length, encrypted.Length);

        return output;
    }

    public static string Decrypt(byte[] value, string key)
    {
        if (value == null) throw new ArgumentNullException(nameof(value));
        if (string.IsNullOrEmpty(key)) throw new ArgumentNullException(nameof(key));

        var keyData = Encoding.UTF8.GetBytes(key);

        // it must be exactly 24 bytes
        using var shaAlgorithm = SHA512.Create();
        var secretData = new byte[24];
        var secretHashed = shaAlgorithm.ComputeHash(keyData);
        Buffer.BlockCopy(secretHashed, 0, secretData, 0, 24);

        using var aesAlgorithm = Aes.Create();
        aesAlgorithm.Key = secretData;

        // the initialization vector is an important part
        var iv = new byte[aesAlgorithm.IV.Length];
        // Input shorter than the IV gives a negative array length here, which throws.
        var encryptedValue = new byte[value.Length - iv.Length];
        Array.ConstrainedCopy(value, 0, iv, 0, iv.Length);
        Array.ConstrainedCopy(value, iv.Length, encryptedValue, 0, encryptedValue.Length);

        // The IV taken from the prefix has to match the one used by Encrypt, or the first block
        // decrypts wrongly.
        aesAlgorithm.IV = iv;

        using var cryptoTransform = aesAlgorithm.CreateDecryptor(aesAlgorithm.Key, aesAlgorithm.IV);
        using MemoryStream memoryStream = new MemoryStream();
        using CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write);
        using MemoryStream msCrypt = new MemoryStream(encryptedValue);
        
        msCrypt.CopyTo(cryptoStream);
        
        msCrypt.Dispose();
        // Disposing flushes the last block and strips the padding. A wrong key usually shows up
        // here as a padding error.
        cryptoStream.Dispose();

        return Encoding.UTF8.GetString(memoryStream.ToArray());
    }
}
