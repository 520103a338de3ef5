/*
 * Encrypts and decrypts strings with a caller-given key and generates passwords that, by default,
 * are eight characters with four unique and all character classes.
 */
namespace FENRENOR.Infrastructure.Security;

public interface ISecurityManager
{
    string Decrypt(string stringToDecrypt, string sEncryptionKey);
    string Encrypt(string stringToEncrypt, string sEncryptionKey);
    string GeneratePassword(int requiredLength = 8, int requiredUniqueChars = 4, bool requireDigit = true,
        bool requireLowercase = true, bool requireNonAlphanumeric = true, bool requireUppercase = true);
}
