/*
 * Declares nested helper types for the main window: a nullable status pair for a subscription
 * account, an immutable state record for an answer clarification button, and a disposable scope
 * that resumes saving of the external page window position when disposed.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ChatWindow.Localization;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Recognize;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Views;
using System;
using System.Net.Http.Json;
using System.Text.Json;
using System.Timers;

namespace Melvalin.Avalonia.Views;

public partial class MainWindow : ProtectedWindow, IModalDialogCursorProtectionOwner
{
	private readonly record struct SubscriptionAccountStatus(
		bool? HasActiveSubscription,
		DateTime? EndDate)
	{
		public bool? HasActiveSubscription { get; init; } = HasActiveSubscription;
		public DateTime? EndDate { get; init; } = EndDate;
	}
	private sealed record AnswerClarificationButtonState(
		string Title,
		string PromptText,
		double RestingOpacity,
		TextBlock TextBlock);
	private sealed class ExternalPageWindowPositionSaveScope : IDisposable
	{
		private MainWindow? _owner;

		public ExternalPageWindowPositionSaveScope(MainWindow owner)
		{
			_owner = owner;
		}

		public void Dispose()
		{
			var owner = _owner;
			if (owner == null)
				return;

			// Clearing the owner before resuming makes a second Dispose call return early, so
			// resuming runs at most once per scope.
			_owner = null;
			owner.ResumeExternalPageWindowPositionSaving();
		}
	}
}
