using DomainModel = Melvalin.Avalonia.Models.Domain;

namespace Melvalin.Avalonia.Services
{
    /// <summary>
    /// Домен фиксирован и не читается из конфигурации.
    /// </summary>
    internal static class ClientDomainSettings
    {
        /// <summary>
        /// Always VELBEDEX, whatever the configuration holds.
        /// </summary>
        public static DomainModel CurrentDomain => DomainModel.VELBEDEX;
    }
}
