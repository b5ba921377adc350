using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using CyroBex.Utils;

namespace CyroBex.Views;

public partial class MessageWindow : Window
{
    public MessageWindow()
    {
        InitializeComponent();
        
        // Protection is applied on Opened, not in the constructor, because it needs the window to
        // be open.
        Opened += (_, _) => 
        {
            // Никогда не захватываемое всплывающее окно (основное окно и комбобоксы)
            WindowCaptureProtectionHelper.ApplyProtectionForWindowAndComboboxes(this);
        };
    }
    
    private void OkButton_OnClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
    
    // Показывает диалоговое окно и возвращает задачу, которая должна 
    // завершиться, когда диалог закрывается.
    public Task ShowDialogAsync(Window owner)
    {
        return this.ShowDialog(owner);
    }
}
