using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using System;
using System.Diagnostics.CodeAnalysis;
using CyroBex.Utils;
using CyroBex.ViewModels;
using CyroBex.Views;
using CyroBex.Services;

namespace CyroBex;

sealed class Program
{
	/// <summary>
	/// Main only starts Avalonia; all startup logic runs in App.OnFrameworkInitializationCompleted.
	/// </summary>
	[STAThread]
	public static void Main(string[] args) => BuildAvaloniaApp()
		.StartWithClassicDesktopLifetime(args);
	

	public static AppBuilder BuildAvaloniaApp()
		=> AppBuilder.Configure<App>()
			.UsePlatformDetect()
			.WithInterFont()
			.LogToTrace();
}
