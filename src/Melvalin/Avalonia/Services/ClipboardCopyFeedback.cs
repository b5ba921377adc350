/*
 * Russian notice texts for a copied message and for a copied image.
 */
namespace Melvalin.Avalonia.Services;

static class ClipboardCopyFeedback
{
    public const string Message = "Сообщение скопировано в буфер обмена";
    public const string ImageMessage = "Изображение скопировано в буфер обмена";
}
