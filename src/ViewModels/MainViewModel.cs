/*
 * Drives the signed-in home screen by copying the current user and transactions from the shared
 * AuthState into bindable display strings and a collection, with commands to refresh, send funds
 * and log out. Each successful server call is followed by Refresh, so the view shows whatever
 * AuthState holds after that call. Errors from both refreshing and sending are reported through
 * SendStatus.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RedDiamondBankWin.Services;

namespace RedDiamondBankWin.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [ObservableProperty]
    private string _balanceDisplay = string.Empty;

    [ObservableProperty]
    private string _accountDisplay = string.Empty;

    [ObservableProperty]
    private string _welcomeMessage = string.Empty;

    [ObservableProperty]
    private bool _isSendVisible;

    [ObservableProperty]
    private string _recipient = string.Empty;

    [ObservableProperty]
    private string _amountText = string.Empty;

    [ObservableProperty]
    private string _note = string.Empty;

    [ObservableProperty]
    private string _sendStatus = string.Empty;

    [ObservableProperty]
    private bool _isSending;

    /// <summary>
    /// Get-only so bindings keep the same instance; Refresh clears and refills it instead of
    /// replacing it.
    /// </summary>
    public ObservableCollection<ApiTransaction> Transactions { get; } = new();

    public event Action? LoggedOut;

    public MainViewModel()
    {
        Refresh();
    }

    private void Refresh()
    {
        var user = AuthState.Instance.CurrentUser;
        // With no signed-in user, every display value and the list keep their previous contents.
        if (user is null) return;

        WelcomeMessage = $"Welcome back, {user.Username}!";
        // N0 rounds to whole units with group separators, so a balance of 1234.4 shows as "1,234
        // ◆" under an en-US culture.
        BalanceDisplay = $"{user.Balance:N0} ◆";
        AccountDisplay = $"Account: {user.AccountNumber}";

        Transactions.Clear();
        foreach (var tx in AuthState.Instance.Transactions)
        {
            Transactions.Add(tx);
        }
    }

    [RelayCommand]
    private async Task RefreshTransactions()
    {
        try
        {
            await AuthState.Instance.RefreshTransactionsAsync();
            Refresh();
        }
        catch (Exception ex)
        {
            SendStatus = ex.Message;
        }
    }

    [RelayCommand]
    private void ShowSend()
    {
        IsSendVisible = true;
    }

    [RelayCommand]
    private void CancelSend()
    {
        IsSendVisible = false;
        Recipient = string.Empty;
        AmountText = string.Empty;
        Note = string.Empty;
        SendStatus = string.Empty;
    }

    [RelayCommand]
    private async Task Send()
    {
        // A blank recipient, unparseable text, or a zero or negative amount is rejected before any
        // call, so "-5" and "abc" both stop here.
        if (string.IsNullOrWhiteSpace(Recipient) || !decimal.TryParse(AmountText, out var amount) || amount <= 0)
        {
            SendStatus = "Enter a recipient and valid amount.";
            return;
        }

        IsSending = true;
        SendStatus = string.Empty;
        try
        {
            await AuthState.Instance.SendAsync(Recipient, amount, Note);
            // The message is built before the fields are cleared so that it still names the
            // recipient.
            SendStatus = $"Sent {amount:N0} ◆ to {Recipient}.";
            Recipient = string.Empty;
            AmountText = string.Empty;
            Note = string.Empty;
            Refresh();
        }
        catch (Exception ex)
        {
            SendStatus = ex.Message;
        }
        finally
        {
            IsSending = false;
        }
    }

    [RelayCommand]
    private void Logout()
    {
        AuthState.Instance.Logout();
        LoggedOut?.Invoke();
    }
}
