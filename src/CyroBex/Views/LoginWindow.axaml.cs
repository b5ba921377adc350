using Avalonia.Controls;

namespace CyroBex.Views;

public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        // Loads the AXAML layout; named controls exist only after this call.
        InitializeComponent();
    }
}
