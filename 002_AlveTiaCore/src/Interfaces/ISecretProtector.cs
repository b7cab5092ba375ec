/*
 * Protect turns plain text into its stored form, and Unprotect reverses it.
 */
namespace AlveTia.Core.Interfaces;

public interface ISecretProtector
{
    string Protect(string plainText);
    string Unprotect(string protectedText);
}
