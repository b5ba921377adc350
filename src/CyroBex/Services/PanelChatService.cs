/*
 * Keeps chat messages in two parallel lists, one of ChatMessage data and one of Border controls,
 * and mirrors the controls into a StackPanel. Each public call updates the history at once on the
 * caller's thread and posts the control work through UiSafe.DoAsync. An index returned by
 * AddMessage therefore names the same position in both lists once the posted add has run.
 * Index-based methods check the history first, then re-check the control list inside the posted
 * action. Colors are chosen from the message role and the application's current theme variant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyroBex.Interfaces;
using CyroBex.Models;
using CyroBex.Utils;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace CyroBex.Services
{
	/// <summary>Реализация чата на StackPanel, отвечающая за отображение сообщений и историю 
	/// Создание визуальных контролов происходит здесь.</summary>
	public class PanelChatService : IChatService
	{
		/// <summary>
		/// The constructor sets spacing and orientation, and this service adds and removes all of
		/// the panel's children.
		/// </summary>
		private readonly StackPanel _panel;
		private readonly List<ChatMessage> _history = new();
		/// <summary>
		/// _visual[i] is the control for _history[i]. Deleting a message removes its control only
		/// from the panel, not from the list, so the two lists stay aligned.
		/// </summary>
		private readonly List<Border> _visual = new();
		private double _fontSize = Const.DefaultChatFontSize;

		public PanelChatService(StackPanel panel)
		{
			_panel = panel;
			_panel.Spacing = 2;
			_panel.Orientation = Orientation.Vertical;
		}

		#region IChatService

		public void UpdateFontSize(double fontSize)
		{
			_fontSize = fontSize;
			UiSafe.DoAsync(() =>
			{
				// Only controls that already exist are resized here. Controls created later read
				// _fontSize when they are built.
				for (int i = 0; i < _visual.Count; i++)
				{
					if (_visual[i]?.Child is TextBlock tb)
						tb.FontSize = fontSize;
				}
			});
		}

		/// <summary>Добавляет обычное (или системное) сообщение, возвращает индекс</summary>
		public int AddMessage(string text, ChatRole role = ChatRole.User)
		{
			// The history index is assigned at once, but the control is added later on the UI
			// thread. An immediate UpdatePartial changes the history at once, and its posted
			// action runs after this one.
			var index = AddHistoryEntry(text, role, isFinal: false);
			var msg = _history[index];

			// Построение визуального элемента выполняется в UI-потоке
			UiSafe.DoAsync(() =>
			{
				// If Clear ran before this action, the slot is gone or holds a different message,
				// so nothing is added.
				if (index >= _history.Count || !ReferenceEquals(_history[index], msg)) return;
				var border = CreateMessageBorder(msg);
				_visual.Add(border);
				_panel.Children.Add(border);
			});
			return index;
		}

		public int AddErrorMessage(string text)
		{
			return AddMessage(text, ChatRole.SystemError);
		}

		public void UpdatePartial(int index, string text)
		{
			if (!IsValidIndex(index)) return;
			_history[index].Text = text;
			UiSafe.DoAsync(() =>
			{
				// Skips the update when no control exists yet at this index, for example after
				// Clear.
				if (index >= _visual.Count) return;
				if (_visual[index].Child is TextBlock tb)
					tb.Text = FormatText(_history[index]);
				// Для пользовательских сообщений обновляем цвет фона
				if (_history[index].Role == ChatRole.User)
				{
					var isDark = Application.Current?.ActualThemeVariant == ThemeVariant.Dark;
					_visual[index].Background = GetUserMessageBrush(isDark);
				}
			});
		}

		public void FinalizePartial(int index)
		{
			if (!IsValidIndex(index)) return;
			// Marking a message final always switches its background to the AI brush, whatever its
			// role.
			_history[index].IsFinal = true;
			UiSafe.DoAsync(() =>
			{
				if (index >= _visual.Count) return;
				var isDark = Application.Current?.ActualThemeVariant == ThemeVariant.Dark;
				_visual[index].Background = GetAiMessageBrush(isDark);
			});
		}

		public IReadOnlyList<ChatMessage> GetHistory(bool onlyActive = true)
		{
			if (!onlyActive)
				return _history.AsReadOnly();
			// FindAll builds a new list, so later deletions do not change the returned view. With
			// onlyActive false, the caller gets a live read-only wrapper over _history.
			return _history.FindAll(m => !m.IsDeleted).AsReadOnly();
		}

		public void Clear()
		{
			// The lists are cleared immediately and the panel later; a posted AddMessage still
			// pending then finds its message gone and skips it.
			_history.Clear();
			_visual.Clear();
			UiSafe.DoAsync(() => _panel.Children.Clear());
		}

		public void DeleteMessage(int index)
		{
			if (!IsValidIndex(index)) return;
			// Soft delete: the entry stays in history so later indexes keep their meaning.
			// GetHistory hides it by default.
			_history[index].IsDeleted = true;
			UiSafe.DoAsync(() =>
			{
				if (index < _visual.Count)
					_panel.Children.Remove(_visual[index]);
			});
		}

		public void RefreshTheme()
		{
			var isDark = Application.Current?.ActualThemeVariant == ThemeVariant.Dark;
			UiSafe.DoAsync(() =>
			{
				// Bounded by both lists because controls for recent messages may not have been
				// created yet.
				for (int i = 0; i < _visual.Count && i < _history.Count; i++)
				{
					var msg = _history[i];
					var border = _visual[i];
					if (border == null) continue;

					// Обновляем цвет фона
					border.Background = msg.Role switch
					{
						ChatRole.System => GetSystemMessageBrush(),
						ChatRole.SystemError => GetErrorMessageBrush(),
						ChatRole.AI => GetAiMessageBrush(isDark),
						_ => msg.IsSystem ? GetSystemMessageBrush() : GetUserMessageBrush(isDark)
					};

					// Обновляем цвет текста
					if (border.Child is TextBlock tb)
					{
						tb.Foreground = isDark ? Brushes.White : Brushes.Black;
					}
				}
			});
		}

		#endregion

		#region Helpers

		/// <summary>
		/// Checks against the history only. The control list is checked separately inside each
		/// posted action.
		/// </summary>
		private bool IsValidIndex(int index) => index >= 0 && index < _history.Count;

		private int AddHistoryEntry(string text, ChatRole role, bool isFinal)
		{
			var msg = new ChatMessage
			{
				Text = text,
				Role = role,
				IsSystem = role == ChatRole.System || role == ChatRole.SystemError,
				IsFinal = isFinal
			};
			_history.Add(msg);
			// The new message's position, for example 2 for the third message.
			return _history.Count - 1;
		}

		private Border CreateMessageBorder(ChatMessage msg)
		{
			var isDark = Application.Current?.ActualThemeVariant == ThemeVariant.Dark;
			var backgroundBrush = msg.Role switch
			{
				ChatRole.System => GetSystemMessageBrush(),
				ChatRole.SystemError => GetErrorMessageBrush(),
				ChatRole.AI => GetAiMessageBrush(isDark),
				_ => msg.IsSystem ? GetSystemMessageBrush() : GetUserMessageBrush(isDark)
			};

			// System and error messages are centered and semibold. Other messages are left-aligned
			// at normal weight.
			var text = new TextBlock
			{
				Text = FormatText(msg),
				TextWrapping = TextWrapping.Wrap,
				Foreground = isDark ? Brushes.White : Brushes.Black,
				Margin = new Thickness(0, 2, 0, 2),
				TextAlignment = (msg.Role == ChatRole.System || msg.Role == ChatRole.SystemError || msg.IsSystem) ? TextAlignment.Center : TextAlignment.Left,
				FontWeight = (msg.Role == ChatRole.System || msg.Role == ChatRole.SystemError || msg.IsSystem) ? FontWeight.SemiBold : FontWeight.Normal,
				FontSize = _fontSize
			};
			var border = new Border
			{
				Background = backgroundBrush,
				Padding = new Thickness(8, 4, 8, 4),
				Margin = new Thickness(0, 0, 0, 2),
				CornerRadius = new CornerRadius(6),
				Child = text
			};
			return border;
		}

		private static string FormatText(ChatMessage msg)
		{
			if (msg.Role == ChatRole.System || msg.Role == ChatRole.SystemError || msg.IsSystem)
				return msg.Text;

			// For example, an AI message stamped at 14:05:09 with text hi shows as "[14:05:09]
			// [AI] hi". System messages show no timestamp.
			var ts = msg.Timestamp.ToString("HH:mm:ss");
			var prefix = msg.Role == ChatRole.AI ? "[AI] " : string.Empty;
			return $"[{ts}] {prefix}{msg.Text}";
		}

		private static SolidColorBrush GetSystemMessageBrush()
		{
			// Reads the theme itself at call time, while the AI and user brushes take the theme as
			// an argument.
			return new SolidColorBrush(Color.Parse(Application.Current?.ActualThemeVariant == ThemeVariant.Dark ? "#5BA3D6" : "#87CEEB"));
		}

		private static SolidColorBrush GetErrorMessageBrush()
		{
			// The same color is used in both themes.
			return new SolidColorBrush(Color.Parse("#EF4444"));
		}

		private static SolidColorBrush GetAiMessageBrush(bool isDark)
		{
			return new SolidColorBrush(Color.Parse(isDark ? "#1E3A5F" : "#DDEBFF"));
		}

		private static SolidColorBrush GetUserMessageBrush(bool isDark)
		{
			return new SolidColorBrush(Color.Parse(isDark ? "#374151" : "#E5E7EB"));
		}

		#endregion
	}
}
