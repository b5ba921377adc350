/*
 * Keeps one process-wide cached Balance behind a lock and refreshes it through a shared
 * BalanceService. InitializeAsync and RefreshAsync both fetch, store and raise Changed; they
 * differ only in their log text. A failed fetch propagates to the caller and leaves both the cache
 * and the subscribers untouched.
 */
using System;
using System.Threading.Tasks;
using CyroBex.Models;
using CyroBex.Utils;

namespace CyroBex.Services;

public static class BalanceManager
{
    private static readonly object _lock = new object();
    private static Balance? _current;
    private static readonly BalanceService _service = new BalanceService(new WindowsTokenStorage());

    /// <summary>
    /// Raised after the lock is released, on whatever thread the awaited fetch resumes on.
    /// </summary>
    public static event Action<Balance?>? Changed;

    public static Balance? Current
    {
        get { lock (_lock) { return _current; } }
    }

    /// <summary>
    /// Unlike Current, this creates an all-zero balance when the cache is empty, so it never
    /// returns null. A later fetch replaces that placeholder.
    /// </summary>
    public static Balance? GetCached()
    {
        lock (_lock)
        {
            if (_current == null)
            {
                _current = new Balance { VoiceBalance = 0L, Tokens = 0L, Shots = 0L };
            }
            return _current;
        }
    }

    public static async Task<Balance?> InitializeAsync()
    {
        var balance = await _service.GetBalanceAsync();
        lock (_lock)
        {
            _current = balance;
        }
        Changed?.Invoke(balance);
        Logger.Info($"BalanceManager: Balance инициализирован, voiceBalance: {balance?.VoiceBalance} сек, tokens: {balance?.Tokens}, shots: {balance?.Shots}");
        return balance;
    }

    public static async Task<Balance?> RefreshAsync()
    {
        var balance = await _service.GetBalanceAsync();
        lock (_lock)
        {
            _current = balance;
        }
        Changed?.Invoke(balance);
        Logger.Info($"BalanceManager: Balance обновлен, voiceBalance: {balance?.VoiceBalance} сек, tokens: {balance?.Tokens}, shots: {balance?.Shots}");
        return balance;
    }
}
