using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// The macOS permissions the program needs, each with its state and a button that requests it
/// or opens its System Settings pane; "Продолжить" closes with Result = true.
/// </summary>
internal sealed class MacPermissionsWindow : ProtectedWindow
{
    private readonly StackPanel _list = new() { Spacing = 10 };

    public MacPermissionsWindow()
    {
        Title = "Разрешения macOS";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var refreshButton = new Button { Content = "Обновить" };
        var continueButton = new Button { Content = "Продолжить", Classes = { "primary" } };
        refreshButton.Click += (_, _) => Fill();
        continueButton.Click += (_, _) =>
        {
            Result = true;
            Close();
        };
        Activated += (_, _) => Fill();

        Content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 14,
            Children =
            {
                new TextBlock { Text = "Для работы программе нужны разрешения:", FontWeight = FontWeight.SemiBold },
                _list,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { refreshButton, continueButton } }
            }
        };
        Fill();
    }

    public bool Result { get; private set; }

    private void Fill()
    {
        _list.Children.Clear();
        foreach (var permission in MacPermissionService.GetRequiredPermissionStates())
        {
            var button = new Button { Content = permission.IsGranted ? "Выдано" : "Выдать", IsEnabled = !permission.IsGranted, VerticalAlignment = VerticalAlignment.Center };
            var kind = permission.Kind;
            button.Click += (_, _) =>
            {
                LogHelper.Log($"[UserAction] macOS permission requested: {kind}");
                MacPermissionService.RequestPermission(kind);
                MacPermissionService.OpenSystemSettingsPane(kind);
            };
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            row.Children.Add(new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = permission.DisplayName, FontWeight = FontWeight.SemiBold },
                    new TextBlock { Text = permission.Description, TextWrapping = TextWrapping.Wrap, Opacity = 0.75 }
                }
            });
            Grid.SetColumn(button, 1);
            row.Children.Add(button);
            _list.Children.Add(row);
        }
    }
}
