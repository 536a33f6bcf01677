using Avalonia;
using Avalonia.Markup.Xaml;
using RedDiamondBankWin.Services;
using RedDiamondBankWin.Views;

namespace RedDiamondBankWin;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Opens the main window when the saved session can be restored, the login window otherwise.
    /// </summary>
    public override async void OnFrameworkInitializationCompleted()
    {
        base.OnFrameworkInitializationCompleted();
        if (await AuthState.Instance.TryRestoreSessionAsync())
            new MainWindow().Show();
        else
            new LoginWindow().Show();
    }
}
