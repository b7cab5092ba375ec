using System;
using System.Security.Cryptography;
using System.Text;
using AlveTia.Core.Interfaces;

namespace AlveTia.Infrastructure.Services;

/// <summary>
/// Protege/desprotege segredos usando Windows DPAPI (DataProtectionScope.CurrentUser).
/// Formato persistido: "dpapi:" + Base64 do blob. Valores sem esse prefixo são
/// tratados como Base64 do blob sem prefixo; se não puderem ser desprotegidos, retorna string vazia.
/// Em ambiente sem DPAPI, retorna string vazia em Protect (nunca salva plaintext).
/// </summary>
public sealed class DpapiSecretProtector : ISecretProtector
{
	private const string Prefix = "dpapi:";

	/// <summary>
	/// Protect and Unprotect must use the same entropy; changing it makes every stored blob
	/// unreadable.
	/// </summary>
	private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ENTROPY_PLACEHOLDER");

	public string Protect(string plainText)
	{
		if (string.IsNullOrEmpty(plainText))
			return string.Empty;
		try
		{
			var data = ProtectedData.Protect(
				Encoding.UTF8.GetBytes(plainText), Entropy, DataProtectionScope.CurrentUser);
			return Prefix + Convert.ToBase64String(data);
		}
		catch
		{
			// Any failure returns an empty string, so callers cannot tell it from empty input.
			return string.Empty;
		}
	}

	public string Unprotect(string protectedText)
	{
		if (string.IsNullOrEmpty(protectedText))
			return string.Empty;
		try
		{
			// The prefix is optional, so bare Base64 blobs still decrypt; the ordinal match keeps
			// it case-sensitive.
			var raw = protectedText.StartsWith(Prefix, StringComparison.Ordinal)
				? protectedText[Prefix.Length..]
				: protectedText;
			var bytes = ProtectedData.Unprotect(Convert.FromBase64String(raw), Entropy, DataProtectionScope.CurrentUser);
			return Encoding.UTF8.GetString(bytes);
		}
		catch
		{
			// Invalid Base64 or a blob DPAPI cannot decrypt for this user also yield an empty
			// string.
			return string.Empty;
		}
	}
}
