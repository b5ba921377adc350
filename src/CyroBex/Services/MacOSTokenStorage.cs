/*
 * Implements ITokenStorage for macOS without storing anything. LoadToken returns null, so callers
 * always see no saved token, and ClearToken has nothing to remove.
 */
using CyroBex.Models;

namespace CyroBex.Services
{
    /// <summary>
    /// Хранилище токена для macOS
    /// </summary>
    public class MacOSTokenStorage : ITokenStorage
    {
        public void SaveToken(TokenInfo tokenInfo)
        {
            throw new System.NotImplementedException("Хранение токена для macOS пока не реализовано");
        }

        public TokenInfo LoadToken()
        {
            return null;
        }

        public void ClearToken()
        {
        }
    }
}
