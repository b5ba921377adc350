/*
 * Defines the JSON request and response shapes for login, registration and password reset. Every
 * request takes its Domain default from ClientDomainSettings.CurrentDomain when it is constructed.
 * String properties default to empty rather than null.
 */
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Rest;

internal sealed class LoginRequest {
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    /// <summary>
    /// The domain is read once per instance, so changing the current domain afterwards does not
    /// update a request already built.
    /// </summary>
    public Domain Domain { get; set; } = Melvalin.Avalonia.Services.ClientDomainSettings.CurrentDomain;
}

internal sealed class LoginResponse {
    public bool Success { get; set; }
    /// <summary>
    /// The response carries both an error message and a general message alongside the Success flag.
    /// </summary>
    public string ErrorMessage { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
}

internal sealed class RegisterRequest {
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string ConfirmPassword { get; set; } = string.Empty;
    public string Language { get; set; } = string.Empty;
    public Domain Domain { get; set; } = Melvalin.Avalonia.Services.ClientDomainSettings.CurrentDomain;
    public bool VmDetected { get; set; }
    /// <summary>
    /// When this is null the property is left out of the serialized JSON entirely, rather than
    /// being written as null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? ApiWithUserData { get; set; }
}

internal sealed class RegisterResponse {
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
}

internal sealed class PasswordResetRequest {
    public string Email { get; set; } = string.Empty;
    public Domain Domain { get; set; } = Melvalin.Avalonia.Services.ClientDomainSettings.CurrentDomain;
}

internal sealed class PasswordResetResponse {
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
}
