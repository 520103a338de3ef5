/*
 * Provides AES string encryption and random password generation. Encrypt turns UTF-8 text into
 * Base64 ciphertext and Decrypt reverses it. Both take the key from the UTF-8 bytes of the key
 * string and share one fixed IV, so text only decrypts with the same key string. GeneratePassword
 * builds the password one character at a time, drawing every index from a cryptographic RNG
 * through NextRandom.
 */
using Microsoft.Extensions.Configuration;
using FENRENOR.Infrastructure.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace FENRENOR.Infrastructure.Security;

public class SecurityManager : ISecurityManager
{
    /// <summary>
    /// Shared by Encrypt and Decrypt; changing it makes earlier ciphertext undecryptable.
    /// </summary>
    private readonly byte[] _iv = Encoding.UTF8.GetBytes("IV-PLACEHOLDER16");

    public string Decrypt(string stringToDecrypt, string sEncryptionKey)
    {
        try
        {
            // AES accepts only 16-, 24- or 32-byte keys, so the key string must encode to one of
            // those lengths; other lengths throw.
            var key = Encoding.UTF8.GetBytes(sEncryptionKey);

            using var aesAlg = Aes.Create();
            using var decryptor = aesAlg.CreateDecryptor(key, _iv);
            var cipherText = Convert.FromBase64String(stringToDecrypt);
            using (var msDecrypt = new MemoryStream())
            {
                using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Write))
                {
                    csDecrypt.Write(cipherText, 0, cipherText.Length);
                    // FlushFinalBlock strips the padding; a wrong key or altered ciphertext
                    // usually fails here.
                    csDecrypt.FlushFinalBlock();
                    return Encoding.UTF8.GetString(msDecrypt.ToArray());
                }

            }
        }
        catch (Exception exc)
        {
            // Any failure, including bad Base64, is rethrown as CryptographicException with the
            // original as the inner exception.
            throw new CryptographicException(exc.Message, exc);
        }
    }

    public string Encrypt(string stringToEncrypt, string sEncryptionKey)
    {
        try
        {
            var key = Encoding.UTF8.GetBytes(sEncryptionKey);
            using var aesAlg = Aes.Create();
            using var encryptor = aesAlg.CreateEncryptor(key, _iv);

            var plaintext = Encoding.UTF8.GetBytes(stringToEncrypt);

            using var msEncrypt = new MemoryStream();
            using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
            {
                csEncrypt.Write(plaintext, 0, plaintext.Length);
                csEncrypt.FlushFinalBlock();
                return Convert.ToBase64String(msEncrypt.ToArray());
            }
        }
        catch (Exception exc)
        {
            throw new CryptographicException(exc.Message, exc);
        }
    }

    /// <summary>
    /// Generates a random password.
    /// </summary>
    /// <param name="requiredLength">The requiredLength.</param>
    /// <param name="requiredUniqueChars">The requiredUniqueChars.</param>
    /// <param name="requireDigit">if set to <c>true</c> [require digit].</param>
    /// <param name="requireLowercase">if set to <c>true</c> [require lowercase].</param>
    /// <param name="requireNonAlphanumeric">if set to <c>true</c> [require non alphanumeric].</param>
    /// <param name="requireUppercase">if set to <c>true</c> [require uppercase].</param>
    /// <returns>The generated password.</returns>
    public string GeneratePassword(int requiredLength = 8 ,  // required minimum length
                                  int requiredUniqueChars = 4 ,  // required minimum unique chars
                                  bool requireDigit = true   ,   // require digit
                                  bool requireLowercase = true,   // require lowercase
                                  bool requireNonAlphanumeric = true, // require non-alphanumeric
                                  bool requireUppercase = true)   // require uppercase
    {
        string[] randomChars = new[] {
        "ABCDEFGHJKLMNOPQRSTUVWXYZ", // uppercase 
        "abcdefghijkmnopqrstuvwxyz", // lowercase
        "0123456789",               // digits
        "!@$?_-"                    // non-alphanumeric
    };
        List<char> chars = new();


        // Each required class adds one character at a random index of the list built so far; the
        // first insert into the empty list goes to index 0.
        if (requireUppercase) chars.Insert(NextRandom(0,chars.Count),randomChars[0][NextRandom(0, randomChars[0].Length)]);
        if (requireLowercase) chars.Insert(NextRandom(0, chars.Count),randomChars[1][NextRandom(0, randomChars[1].Length)]);
        if (requireDigit) chars.Insert(NextRandom(0, chars.Count),randomChars[2][NextRandom(0, randomChars[2].Length)]);
        if (requireNonAlphanumeric) chars.Insert(NextRandom(0, chars.Count),randomChars[3][NextRandom(0, randomChars[3].Length)]);

        // Keeps adding characters while the length is below requiredLength or there are fewer than
        // requiredUniqueChars distinct ones; i follows chars.Count. With the defaults the four
        // required characters are distinct, so four more are added, giving exactly 8.
        for (int i = chars.Count; i < requiredLength || chars.Distinct().Count() < requiredUniqueChars; i++)
        {
            string randomCharSet = randomChars[NextRandom(0, randomChars.Length)];
            chars.Insert(NextRandom(0, chars.Count), randomCharSet[NextRandom(0, randomCharSet.Length)]);
        }

        return new string(chars.ToArray());
    }

    private static int NextRandom(int minValue, int maxValue)
    {
        // The upper bound of GetInt32 is exclusive; an empty range such as (0, 0) returns
        // minValue.
        return maxValue > minValue ? RandomNumberGenerator.GetInt32(minValue, maxValue) : minValue;
    }
}
