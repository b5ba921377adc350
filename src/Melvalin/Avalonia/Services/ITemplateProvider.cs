using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services
{
    /// <summary>
    /// Source of the currently selected answer template.
    /// </summary>
    interface ITemplateProvider
    {
        /// <summary>
        /// Получение выбранного шаблона
        /// </summary>
        TemplateModel GetSelectedTemplateModel();
    }
}
