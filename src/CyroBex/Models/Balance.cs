namespace CyroBex.Models
{
    /// <summary>
    /// Модель баланса пользователя по различным типам услуг
    /// </summary>
    public class Balance
    {
        /// <summary>
        /// Баланс для голосовых услуг
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("voiceBalance")]
        public long? VoiceBalance { get; set; }

        /// <summary>
        /// Баланс для текстовых запросов к ИИ (токены)
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("tokens")]
        public long? Tokens { get; set; }
    
        /// <summary>
        /// Баланс для изображений (снимки экрана)
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("shots")]
        public long? Shots { get; set; }
    }
}
