namespace Melvalin.Avalonia.Services;

/// <summary>
/// Stores scoped modifier keys that macOS global shortcuts should block.
/// </summary>
/// <param name="BlockCommandKey">True when command key/right command key shortcuts should be blocked.</param>
/// <param name="BlockOptionKey">True when option key/right option key shortcuts should be blocked.</param>
/// <param name="BlockControlKey">True when control key/right control key shortcuts should be blocked.</param>
/// <param name="BlockShiftKey">True when shift key/right shift key shortcuts should be blocked.</param>
internal readonly record struct MacModifierKeyBlockSettings(
    bool BlockCommandKey,
    bool BlockOptionKey,
    bool BlockControlKey,
    bool BlockShiftKey)
{
    private const uint LeftCommandKeyCode = 55u;
    private const uint RightCommandKeyCode = 54u;
    private const uint LeftOptionKeyCode = 58u;
    private const uint RightOptionKeyCode = 61u;
    private const uint LeftControlKeyCode = 59u;
    private const uint RightControlKeyCode = 62u;
    private const uint LeftShiftKeyCode = 56u;
    private const uint RightShiftKeyCode = 60u;

    /// <summary>
    /// True when at least one modifier family is blocked. With the defaults that Load uses for
    /// absent keys, this is false.
    /// </summary>
    public bool HasAnyBlockedKey =>
        BlockCommandKey ||
        BlockOptionKey ||
        BlockControlKey ||
        BlockShiftKey;

    /// <summary>
    /// Each flag falls back to false when its config key is absent, so an empty config blocks
    /// nothing.
    /// </summary>
    public static MacModifierKeyBlockSettings Load(JsonConfigStore config) =>
        new(
            config.GetBool("BlockMacCommandKey", false),
            config.GetBool("BlockMacOptionKey", false),
            config.GetBool("BlockMacControlKey", false),
            config.GetBool("BlockMacShiftKey", false));

    public bool ShouldBlockKeyCode(uint keyCode)
    {
        // The left and right variants share one flag. Any other key code returns false, so only
        // these eight codes can ever be blocked.
        return keyCode switch
        {
            LeftCommandKeyCode or RightCommandKeyCode => BlockCommandKey,
            LeftOptionKeyCode or RightOptionKeyCode => BlockOptionKey,
            LeftControlKeyCode or RightControlKeyCode => BlockControlKey,
            LeftShiftKeyCode or RightShiftKeyCode => BlockShiftKey,
            _ => false
        };
    }
}
