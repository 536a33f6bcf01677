/*
 * Backs a sign-in form whose two commands check the entered username and password, call the shared
 * AuthState instance to log in or register, and raise LoginSucceeded only when that awaited call
 * finishes without throwing. Both commands clear Status, set IsLoading and reset it in a finally
 * block, so any failure shows up as the exception's message in Status and the busy flag never
 * stays stuck on.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace RedDiamondBankWin.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit's source generator turns each marked field into a public property that raises
    /// change notifications, such as Username here.
    /// </summary>
    [ObservableProperty]
    private string _username = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private string _status = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    public event Action? LoginSucceeded;

    [RelayCommand]
    private async Task Login()
    {
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password))
        {
            Status = "Please enter username and password.";
            return;
        }

        IsLoading = true;
        Status = string.Empty;
        try
        {
            await Services.AuthState.Instance.LoginAsync(Username, Password);
            LoginSucceeded?.Invoke();
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task CreateAccount()
    {
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password))
        {
            Status = "Please enter a username and password.";
            return;
        }
        // The minimum length applies only to registration; login accepts any non-blank password.
        if (Password.Length < 6)
        {
            Status = "Password must be at least 6 characters.";
            return;
        }

        IsLoading = true;
        Status = string.Empty;
        try
        {
            await Services.AuthState.Instance.RegisterAsync(Username, Password);
            LoginSucceeded?.Invoke();
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }
}
