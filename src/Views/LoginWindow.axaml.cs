using Avalonia.Controls;
using RedDiamondBankWin.ViewModels;

namespace RedDiamondBankWin.Views;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Constructs a new instance of the <see cref="LoginWindow"/> class.
    /// </summary>
    public LoginWindow()
    {
        InitializeComponent();
        var vm = new LoginViewModel();
        vm.LoginSucceeded += () =>
        {
            // Show the main window before closing this one, so at least one window stays open
            // throughout.
            new MainWindow().Show();
            Close();
        };
        // Assigned after subscribing, so bindings never reach a view model without the handler
        // attached.
        DataContext = vm;
    }
}
