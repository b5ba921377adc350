using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia;
using CyroBex.Utils;

namespace CyroBex.Utils;

/// <summary>
/// Win32-only helpers that hide windows and combo box drop-downs from screen capture through
/// display affinity. They can also stop a window from being activated by a mouse click. Handles
/// come from Avalonia's platform object by reflection, so any step returns zero or false instead of
/// throwing.
/// </summary>
public static class WindowCaptureProtectionHelper
{
    const uint WDA_NONE = 0x00000000;
    /// <summary>
    /// Affinity value that excludes the window from capture. WDA_NONE clears it again.
    /// </summary>
    const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;
    
    // Глобальный флаг, который блокирует любые попытки применить защиту
    private static bool _protectionDisabled = false;

    // Кеш для отслеживания уже защищенных Popup
    private static readonly HashSet<Popup> _protectedPopups = new();

    // Кеш для оригинальных window proc
    private static readonly Dictionary<nint, WindowProcDelegate> _windowProcs = new();

    [DllImport("user32.dll")]
    static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);
    
    // Константы для WS_EX_NOACTIVATE
    const int GWL_EXSTYLE = -20;
    const int WS_EX_LAYERED = 0x00080000;
    const int WS_EX_NOACTIVATE = 0x08000000;
    
    const int WM_MOUSEACTIVATE = 0x0021;
    const int MA_NOACTIVATE = 0x0003;
    
    [DllImport("user32.dll")]
    static extern int GetWindowLong(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll")]
    static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
    /// <summary>
    /// Signature of a comctl32 subclass procedure. Delegates passed to SetWindowSubclass are kept
    /// in _windowProcs so the GC does not collect them while native code still calls them.
    /// </summary>
    private delegate IntPtr WindowProcDelegate(IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam, IntPtr uIdSubclass, IntPtr dwRefData);
    [DllImport("comctl32.dll", SetLastError = true)]
    static extern IntPtr DefSubclassProc(IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam);
    [DllImport("comctl32.dll", SetLastError = true)]
    static extern bool SetWindowSubclass(IntPtr hWnd, WindowProcDelegate pfnSubclass, IntPtr uIdSubclass, IntPtr dwRefData);
    [DllImport("comctl32.dll", SetLastError = true)]
    static extern bool RemoveWindowSubclass(IntPtr hWnd, WindowProcDelegate pfnSubclass, IntPtr uIdSubclass);

    /// <summary>
    /// Проверяет, отключена ли защита от захвата глобально
    /// </summary>
    public static bool IsProtectionDisabled => _protectionDisabled;
    
    /// <summary>
    /// Returns false once protection is disabled globally, when no handle can be found, or when the
    /// native call fails. Errors are logged, not thrown.
    /// </summary>
    public static bool TryProtectFromCapture(Window window)
    {
        try
        {
            // Проверяем глобальный флаг отключения защиты
            if (_protectionDisabled)
            {
                return false;
            }
            
            var hWnd = GetWindowHandle(window);
            if (hWnd == IntPtr.Zero) return false;

            bool result = SetWindowDisplayAffinity(hWnd, WDA_EXCLUDEFROMCAPTURE);
            
            return result;
        }
        catch (Exception ex)
        {
            Logger.Error($"Ошибка при установке защиты от захвата", ex);
            return false;
        }
    }

    /// <summary>
    /// Убирает защиту от захвата с указанного окна
    /// </summary>
    public static bool TryRemoveProtection(Window window)
    {
        try
        {
            var hWnd = GetWindowHandle(window);
            if (hWnd == IntPtr.Zero) return false;

            // Используем WDA_NONE для убирания защиты (как отмечено в документации)
            return SetWindowDisplayAffinity(hWnd, WDA_NONE);
        }
        catch (Exception ex)
        {
            Logger.Error($"Ошибка при удалении защиты от захвата", ex);
            return false;
        }
    }

    /// <summary>
    /// Применяет защиту от захвата к Popup комбобокса
    /// </summary>
    public static void ProtectComboBoxFromCapture(ComboBox comboBox)
    {
        if (comboBox == null || _protectionDisabled) return;
        
        // Применяем защиту асинхронно, чтобы дать Popup время инициализироваться
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                // Ищем Popup напрямую в визуальном дереве комбобокса
                Popup? popup = null;
                // A popup inside the combo box's own tree is preferred. Only a popup whose
                // PlacementTarget is this box is taken from the overlay layer.
                popup = comboBox.GetVisualDescendants().OfType<Popup>().FirstOrDefault();
                
                if (popup == null)
                {
                    // Если не нашли в комбобоксе, ищем в корневом окне
                    var topLevel = comboBox.GetVisualRoot() as TopLevel;
                    if (topLevel != null)
                    {
                        var overlayLayer = OverlayLayer.GetOverlayLayer(topLevel);
                        if (overlayLayer != null)
                        {
                            popup = overlayLayer.GetVisualDescendants()
                                .OfType<Popup>()
                                .FirstOrDefault(p => p.PlacementTarget == comboBox);
                        }
                    }
                }
                
                if (popup != null)
                {
                    ProtectComboBoxPopupOnce(popup);
                }
                else
                {
                    // Пробуем найти через Opened событие
                    comboBox.DropDownOpened += ComboBox_DropDownOpened;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка при поиске Popup комбобокса", ex);
            }
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// One-shot handler: it unsubscribes first, then searches again at Loaded priority, once the
    /// opened drop-down is in the visual tree.
    /// </summary>
    internal static void ComboBox_DropDownOpened(object? sender, EventArgs args)
    {
        var cb = sender as ComboBox;
        if (cb == null) return;
        
        // Убираем обработчик, так как он больше не нужен
        cb.DropDownOpened -= ComboBox_DropDownOpened;
        
        // Ищем Popup после того как он открылся и найден в визуальном дереве
        Dispatcher.UIThread.Post(() =>
        {
            var popup = cb.GetVisualDescendants()
                .OfType<Popup>()
                .FirstOrDefault();
                
            if (popup == null)
            {
                // Пробуем в OverlayLayer
                var topLevel = cb.GetVisualRoot() as TopLevel;
                if (topLevel != null)
                {
                    var overlayLayer = OverlayLayer.GetOverlayLayer(topLevel);
                    if (overlayLayer != null)
                    {
                        popup = overlayLayer.GetVisualDescendants()
                            .OfType<Popup>()
                            .FirstOrDefault(p => p.PlacementTarget == cb);
                    }
                }
            }
            
            if (popup != null)
            {
                ProtectComboBoxPopupOnce(popup);
            }
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Guarantees that each Popup is handled at most once. The set is locked because calls can come
    /// from several posted callbacks. A popup is removed again only when hooking fails, so a later
    /// call can retry.
    /// </summary>
    private static void ProtectComboBoxPopupOnce(Popup popup)
    {
        if (popup == null)
            return;
            
        lock (_protectedPopups)
        {
            if (_protectedPopups.Contains(popup))
                return;
            
            _protectedPopups.Add(popup);
        }
        
        try
        {
            // Проверяем, возможно на момент назначения обработчика Popup уже открыт
            if (popup.IsOpen)
            {
                ApplyProtectionToPopup(popup);
            }

            // Ждем событие Opened и применяем защиту к плавающему окну. The handler stays
            // subscribed, so protection is applied on every opening, each with a new host window.
            popup.Opened += (sender, args) =>
            {
                // Применяем защиту с небольшой задержкой, чтобы дать время для визуализации
                Dispatcher.UIThread.Post(() => ApplyProtectionToPopup(popup), DispatcherPriority.Loaded);
            };
        }
        catch (Exception ex)
        {
            Logger.Error($"Ошибка при защите Popup комбобокса", ex);
            lock (_protectedPopups)
            {
                _protectedPopups.Remove(popup);
            }
        }
    }

    /// <summary>
    /// Protects the native window that hosts the popup's content, found through the visual root of
    /// the popup's child. It does nothing while the child is null or has no handle yet.
    /// </summary>
    private static void ApplyProtectionToPopup(Popup popup)
    {
        try
        {
            var popupChild = popup.Child;
            if (popupChild != null)
            {
                var hWnd = GetWindowHandleFromTopLevel(popupChild.GetVisualRoot() as TopLevel);
                if (hWnd != IntPtr.Zero)
                {
                    SetWindowDisplayAffinity(hWnd, WDA_EXCLUDEFROMCAPTURE);
                    Logger.Debug("Защита от захвата применена к Popup комбобокса", null);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Ошибка при применении защиты к Popup", ex);
        }
    }

    /// <summary>
    /// Применяет защиту от захвата к всем комбобоксам в окне (включая будущие)
    /// </summary>
    public static void ApplyProtectionForWindowAndComboboxes(Window window)
    {
        if (window == null) return;
        
        // Применяем защиту окну
        TryProtectFromCapture(window);
        
        // Функция для поиска и применения защиты к комбобоксам
        void ApplyProtectionToExistingComboBoxes()
        {
            try
            {
                // Находим все комбобоксы в окне
                var comboBoxes = window.GetVisualDescendants()
                    .OfType<ComboBox>()
                    .ToList();
                    
                foreach (var cb in comboBoxes)
                {
                    ProtectComboBoxFromCapture(cb);
                }
                
                if (comboBoxes.Count > 0)
                {
                    Logger.Debug($"Защита применена к {comboBoxes.Count} комбобоксам в окне {window.GetType().Name}", null);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка при применении защиты к комбобоксам", ex);
            }
        }
        
        // Применяем защиту сразу
        ApplyProtectionToExistingComboBoxes();
        
        // И подписываемся на событие Loaded, чтобы применять защиту к новым комбобоксам, появившемся позже
        window.Loaded += (s, e) =>
        {
            ApplyProtectionToExistingComboBoxes();
        };
    }


    /// <summary>
    /// Глобально отключает защиту от захвата для всех окон
    /// </summary>
    public static void DisableProtectionForAllWindows()
    {
        // The flag is set first, so any protect calls made while windows are being cleared see it
        // and do nothing.
        try
        {
            _protectionDisabled = true;
            
            if (Application.Current == null) return;
            
            if (Application.Current.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Only windows tracked by the classic desktop lifetime are cleared. Popup windows
                // that are already protected keep their affinity.
                foreach (var window in desktop.Windows.OfType<Window>())
                {
                    TryRemoveProtection(window);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Ошибка при глобальном отключении защиты от захвата", ex);
        }
    }


    // Получение дескриптора окна из TopLevel
    private static nint GetWindowHandleFromTopLevel(TopLevel? topLevel)
    {
        try
        {
            if (topLevel?.PlatformImpl != null)
            {
                var property = topLevel.PlatformImpl.GetType().GetProperty("Handle");
                if (property != null)
                {
                    var value = property.GetValue(topLevel.PlatformImpl);
                    if (value is nint handle1)
                    {
                        return handle1;
                    }

                    if (value != null)
                    {
                        var nestedProperty = value.GetType().GetProperty("Handle");
                        var nestedValue = nestedProperty?.GetValue(value);
                        if (nestedValue is nint nestedHandle)
                        {
                            return nestedHandle;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Ошибка при получении handle из TopLevel", ex);
        }
        return IntPtr.Zero;
    }


    // Получение дескриптора окна
    private static nint GetWindowHandle(Window window)
    {
        try
        {
            if (window.PlatformImpl != null)
            {
                // Аalt 1: непосредственно получение Handle
                var property = window.PlatformImpl.GetType().GetProperty("Handle");
                if (property != null)
                {
                    var value = property.GetValue(window.PlatformImpl);
                    if (value is nint handle1)
                    {
                        return handle1;
                    }

                    if (value != null)
                    {
                        // Аalt 2: Дополнительное получение Handle, если результат alt1 - не nint
                        var nestedProperty = value.GetType().GetProperty("Handle");
                        var nestedValue = nestedProperty?.GetValue(value);
                        if (nestedValue is nint nestedHandle)
                        {
                            return nestedHandle;
                        }
                    }
                }

                // Альtернативный метод - попытка получить PlatformHandle
                var platformHandleMethod = window.PlatformImpl.GetType().GetMethod("TryGetPlatformHandle");
                if (platformHandleMethod != null)
                {
                    var result = platformHandleMethod.Invoke(window.PlatformImpl, null);
                    if (result != null)
                    {
                        // Обычно возвращает структуру PlatformHandle с полем Handle
                        var handleProperty = result.GetType().GetProperty("Handle");
                        if (handleProperty != null)
                        {
                            var handleValue = handleProperty.GetValue(result);
                            if (handleValue is nint h1)
                            {
                                return h1;
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Ошибка при получении handle окна", ex);
        }
        
        return IntPtr.Zero;
    }
    
    // Оконный процедурный обработчик, который перехватывает WM_MOUSEACTIVATE
    // для предотвращения получения фокуса окном
    private static IntPtr WindowProcSubclass(
        IntPtr hWnd, 
        uint uMsg, 
        IntPtr wParam, 
        IntPtr lParam, 
        IntPtr uIdSubclass, 
        IntPtr dwRefData)
    {
        // Answering WM_MOUSEACTIVATE with MA_NOACTIVATE lets the click reach the window without
        // activating it. All other messages go on to the default chain.
        if (uMsg == WM_MOUSEACTIVATE)
        {
            // Обработка сообщения, которое срабатывает при клике мыши
            // Возвращаем MA_NOACTIVATE чтобы предотвратить активацию окна
            // https://learn.microsoft.com/en-us/windows/win32/inputdev/wm-mouseactivate
            return (IntPtr)MA_NOACTIVATE;
        }
        
        return DefSubclassProc(hWnd, uMsg, wParam, lParam);
    }

    /// <summary>
    /// Устанавливает флаг WS_EX_NOACTIVATE для окна, что предотвращает его активацию при клике
    /// </summary>
    public static bool TrySetNoActivate(Window window)
    {
        try
        {
            var hWnd = GetWindowHandle(window);
            if (hWnd == IntPtr.Zero)
            {
                // Если handle еще не готов, пробуем снова после открытия окна
                EventHandler? openedHandler = null;
                openedHandler = (s, e) =>
                {
                    window.Opened -= openedHandler;
                    TrySetNoActivate(window);
                };
                window.Opened += openedHandler;
                return false;
            }

            // Получаем текущий стиль окна
            var exStyle = GetWindowLong(hWnd, GWL_EXSTYLE);
            
            // Устанавливаем WS_EX_NOACTIVATE флаг
            exStyle |= WS_EX_NOACTIVATE;
            
            // Применяем новый стиль
            SetWindowLong(hWnd, GWL_EXSTYLE, exStyle);
            
            // Устанавливаем оконный процедурный обработчик для перехвата WM_MOUSEACTIVATE
            if (!_windowProcs.ContainsKey(hWnd))
            {
                var windowProc = new WindowProcDelegate(WindowProcSubclass);
                _windowProcs[hWnd] = windowProc;
                
                if (SetWindowSubclass(hWnd, windowProc, IntPtr.Zero, IntPtr.Zero))
                {
                    Logger.Debug($"Установлен подкласс для обработки WM_MOUSEACTIVATE для окна {window.GetType().Name}", null);
                }
                else
                {
                    Logger.Error($"Не удалось установить подкласс для окна {window.GetType().Name}. Возможно, требуется comctl32.dll версии 6", null);
                }
            }
            
            Logger.Debug($"Установлен флаг WS_EX_NOACTIVATE и подкласс для окна {window.GetType().Name}", null);
            
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error("Ошибка при установке флага WS_EX_NOACTIVATE", ex);
            return false;
        }
    }
    
    /// <summary>
    /// Удаляет флаг WS_EX_NOACTIVATE с окна
    /// </summary>
    public static bool TryRemoveNoActivate(Window window)
    {
        try
        {
            var hWnd = GetWindowHandle(window);
            if (hWnd == IntPtr.Zero) return false;

            var exStyle = GetWindowLong(hWnd, GWL_EXSTYLE);
            
            // Убираем флаг WS_EX_NOACTIVATE
            exStyle &= ~WS_EX_NOACTIVATE;
            
            SetWindowLong(hWnd, GWL_EXSTYLE, exStyle);
            
            // Удаляем оконный процедурный обработчик
            if (_windowProcs.ContainsKey(hWnd))
            {
                var windowProc = _windowProcs[hWnd];
                RemoveWindowSubclass(hWnd, windowProc, IntPtr.Zero);
                _windowProcs.Remove(hWnd);
            }
            
            Logger.Debug($"Убран флаг WS_EX_NOACTIVATE для окна {window.GetType().Name}", null);
            
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error("Ошибка при удалении флага WS_EX_NOACTIVATE", ex);
            return false;
        }
    }
}
