/*
 * Binds the window to a new MainViewModel; when the view model raises LoggedOut, it opens a login
 * window and closes itself.
 */
using Avalonia.Controls;
using RedDiamondBankWin.ViewModels;

namespace RedDiamondBankWin.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        var vm = new MainViewModel();
        vm.LoggedOut += () =>
        {
            var login = new LoginWindow();
            login.Show();
            Close();
        };
        DataContext = vm;
    }
}
