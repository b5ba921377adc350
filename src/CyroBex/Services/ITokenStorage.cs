/*
 * Persists one TokenInfo; LoadToken's nullable return allows reporting that none is stored.
 */
using CyroBex.Models;
using System.Text.Json;

namespace CyroBex.Services
{
    public interface ITokenStorage
    {
        void SaveToken(TokenInfo tokenInfo);
        TokenInfo? LoadToken();
        void ClearToken();
    }
}
