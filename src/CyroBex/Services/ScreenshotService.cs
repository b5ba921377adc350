using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using CyroBex.Utils;

namespace CyroBex.Services;

/// <summary>
/// Сервис для создания снимков экрана
/// </summary>
public partial class ScreenshotService
{
    /// <summary>
    /// Создаёт снимок основного экрана
    /// </summary>
    /// <param name="monitorIndex">Индекс монитора (только для журнала)</param>
    /// <returns>Байтовый массив изображения в формате PNG</returns>
    public static byte[] CaptureScreenshot(int monitorIndex = 0)
    {
        try
        {
            // These are the Win32 GetSystemMetrics indices for the primary screen's width and
            // height.
            const int SM_CXSCREEN = 0;
            const int SM_CYSCREEN = 1;

            var screenWidth = GetSystemMetrics(SM_CXSCREEN);
            var screenHeight = GetSystemMetrics(SM_CYSCREEN);

            Logger.Info($"Захват экрана с монитора {monitorIndex}: {screenWidth}x{screenHeight}");

            // Only the primary screen from its top-left corner is captured; monitorIndex is used
            // only in the log line.
            using (Bitmap bmp = new Bitmap(screenWidth, screenHeight))
            {
                using (Graphics graphics = Graphics.FromImage(bmp))
                {
                    graphics.CopyFromScreen(0, 0, 0, 0, new Size(screenWidth, screenHeight));
                }
                
                using (MemoryStream ms = new MemoryStream())
                {
                    // PNG keeps the capture lossless; callers of the Base64 variant rely on the
                    // image/png prefix matching this format.
                    bmp.Save(ms, ImageFormat.Png);
                    var bytes = ms.ToArray();
                    
                    Logger.Info($"Снимок экрана захвачен, размер: {bytes.Length} байт");
                    return bytes;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Ошибка при захвате снимка экрана", ex);
            throw;
        }
    }

    /// <summary>
    /// Создаёт снимок экрана в формате Base64
    /// </summary>
    /// <param name="monitorIndex">Индекс монитора</param>
    /// <returns>Base64 строка с префиксом data:image/png;base64,</returns>
    public static string CaptureScreenshotBase64(int monitorIndex = 0)
    {
        var bytes = CaptureScreenshot(monitorIndex);
        var base64 = Convert.ToBase64String(bytes);
        // Example: bytes 0x89 0x50 give "data:image/png;base64,iVA=", usable directly as an image
        // source URI.
        return $"data:image/png;base64,{base64}";
    }
}
