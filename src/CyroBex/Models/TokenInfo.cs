namespace CyroBex.Models
{
    /// <summary>
    /// Сохранённый токен входа: JWT из cookie и данные пользователя из ответа сервера.
    /// </summary>
    public class TokenInfo
    {
        public string Token { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public DateTime ExpiresAt { get; set; }
    }
}
