/*
 * Stores one TokenInfo per Windows user as JSON, encrypted with DPAPI in current-user scope and
 * written to a file in the assembly's isolated store. A single static lock serializes save, load
 * and clear across all instances in the process. Loading returns null both when no file exists and
 * on any failure. Clearing ignores errors, and saving wraps errors in a new exception.
 */
using System.IO.IsolatedStorage;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CyroBex.Models;

namespace CyroBex.Services;

[SupportedOSPlatform("windows")]
public class WindowsTokenStorage : ITokenStorage
{
    private const string FileName = "token.dat";
    /// <summary>
    /// Static, so all instances share the same lock, just as they share the same file.
    /// </summary>
    private static readonly object _syncRoot = new object();

    [SupportedOSPlatform("windows")]
    public void SaveToken(TokenInfo tokenInfo)
    {
        lock (_syncRoot)
        {
            try
            {
                var json = JsonSerializer.Serialize(tokenInfo);
                // No extra entropy is used; only the same Windows user can decrypt the result.
                var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);

                using (var storage = IsolatedStorageFile.GetUserStoreForAssembly())
                using (var stream = new IsolatedStorageFileStream(FileName, FileMode.Create, storage))
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            catch (Exception ex)
            {
                // Keeps the inner exception and adds its message to the new one.
                throw new Exception("Ошибка при сохранении токена: " + ex.Message, ex);
            }
        }
    }

    [SupportedOSPlatform("windows")]
    public TokenInfo? LoadToken()
    {
        lock (_syncRoot)
        {
            try
            {
                using (var storage = IsolatedStorageFile.GetUserStoreForAssembly())
                {
                    if (!storage.FileExists(FileName))
                        return null;

                    using (var stream = new IsolatedStorageFileStream(FileName, FileMode.Open, storage))
                    using (var ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        // Data written by another user cannot be decrypted and throws; the catch
                        // below turns that into null.
                        var unprotected = ProtectedData.Unprotect(ms.ToArray(), null, DataProtectionScope.CurrentUser);
                        var json = Encoding.UTF8.GetString(unprotected);
                        return JsonSerializer.Deserialize<TokenInfo>(json);
                    }
                }
            }
            catch (Exception)
            {
                // Every failure looks like "no token" to callers, who then send requests without
                // the cookie.
                return null;
            }
        }
    }

    [SupportedOSPlatform("windows")]
    public void ClearToken()
    {
        lock (_syncRoot)
        {
            try
            {
                using (var storage = IsolatedStorageFile.GetUserStoreForAssembly())
                {
                    // Clearing when no file exists does nothing, and any error is silently
                    // ignored.
                    if (storage.FileExists(FileName))
                    {
                        storage.DeleteFile(FileName);
                    }
                }
            }
            catch
            {
            }
        }
    }
}
