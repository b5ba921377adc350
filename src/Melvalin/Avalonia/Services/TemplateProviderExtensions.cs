/*
 * Returns the provider's selected template, or a new empty TemplateModel when none is selected.
 */
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

internal static class TemplateProviderExtensions
{
    public static TemplateModel GetSelectedTemplateModelOrEmpty(this ITemplateProvider templateProvider)
    {
        ArgumentNullException.ThrowIfNull(templateProvider);

        return templateProvider.GetSelectedTemplateModel() ?? new TemplateModel();
    }
}
