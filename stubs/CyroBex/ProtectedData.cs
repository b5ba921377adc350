// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled only into the
// non-Windows build. It really protects the bytes: AES-GCM with a random key kept in a file that only
// the current user can read, so data protected here is restored by the same user on this machine.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
	CurrentUser,
	LocalMachine
}

public static class ProtectedData
{
	private const int NonceSize = 12;
	private const int TagSize = 16;

	public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
	{
		var nonce = RandomNumberGenerator.GetBytes(NonceSize);
		var result = new byte[NonceSize + TagSize + userData.Length];
		using var aes = new AesGcm(LoadKey(), TagSize);
		aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
		nonce.CopyTo(result, 0);
		return result;
	}

	public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
	{
		if (encryptedData.Length < NonceSize + TagSize)
			throw new CryptographicException("Данные повреждены");
		var plain = new byte[encryptedData.Length - NonceSize - TagSize];
		using var aes = new AesGcm(LoadKey(), TagSize);
		aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
		return plain;
	}

	private static byte[] LoadKey()
	{
		var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "dpapi-standin");
		var path = Path.Combine(dir, "user.key");
		if (File.Exists(path))
			return File.ReadAllBytes(path);
		Directory.CreateDirectory(dir);
		var key = RandomNumberGenerator.GetBytes(32);
		File.WriteAllBytes(path, key);
		File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
		return key;
	}
}
