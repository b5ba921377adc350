namespace Melvalin.Avalonia.Views
{
    /// <summary>
    /// Минимальный контракт телесуфлёра для потребителей сервисного слоя.
    /// </summary>
    interface ITeleprompterWindow
    {
        /// <summary>
        /// Окно телесуфлёра сейчас видно пользователю.
        /// </summary>
        bool IsVisible { get; }

        /// <summary>
        /// Показать окно телесуфлёра.
        /// </summary>
        void Show();

        /// <summary>
        /// Скрыть окно телесуфлёра.
        /// </summary>
        void Hide();

        /// <summary>
        /// Закрыть окно телесуфлёра.
        /// </summary>
        void Close();

        /// <summary>
        /// Синхронизировать режим проходимости мыши.
        /// </summary>
        void SetClickThrough(bool clickThrough);

        /// <summary>
        /// Синхронизировать поведение при внешнем клике.
        /// </summary>
        void SetCloseOnOutsideClick(bool enabled);

        /// <summary>
        /// Синхронизировать изменяемость размера окна.
        /// </summary>
        void SetResizeEnabled(bool enabled);

        /// <summary>
        /// Применить новый текст телесуфлёра.
        /// </summary>
        void UpdatePrompterText(string newText, bool startNewText = false);

        /// <summary>
        /// Применить непрозрачность окна.
        /// </summary>
        void UpdateOpacity(double opacity);

        /// <summary>
        /// Применить размер шрифта.
        /// </summary>
        void SetFontSize(int fontSize);

        /// <summary>
        /// Применить скорость прокрутки телесуфлёра.
        /// </summary>
        void SetScrollSpeed(int speed);

        /// <summary>
        /// Включить или отключить циклический режим прокрутки.
        /// </summary>
        void SetRepeatMode(bool repeat);

        /// <summary>
        /// Принудительно сохранить текущую геометрию окна.
        /// </summary>
        void SaveBoundsNow();

        /// <summary>
        /// Восстановить окно до дефолтной геометрии из конфига и обновить внутреннее состояние контрола.
        /// </summary>
        void RestoreFromConfig();

        /// <summary>
        /// Поднять окно телесуфлёра выше других программ.
        /// </summary>
        void EnsureAboveProgramWindows();
    }
}
