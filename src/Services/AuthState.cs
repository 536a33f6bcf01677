using System;
using System.IO;
using System.Threading.Tasks;

namespace RedDiamondBankWin.Services;

public class AuthState
{
    /// <summary>Current logged-in user, or null if not logged in.</summary>
    public ApiUser? CurrentUser { get; private set; }

    /// <summary>Session token, or null.</summary>
    public string? Token { get; private set; }

    /// <summary>Transactions for current user.</summary>
    public ApiTransaction[] Transactions { get; private set; } = [];

    private static readonly string TokenPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "RedDiamondBank", "token.txt");

    /// <summary>
    /// Loads only the saved token; the user and transactions stay empty until
    /// TryRestoreSessionAsync succeeds. A missing or unreadable file leaves Token null.
    /// </summary>
    private AuthState()
    {
        // Try to restore session.
        try
        {
            if (File.Exists(TokenPath))
            {
                Token = File.ReadAllText(TokenPath).Trim();
            }
        }
        catch { /* ignore */ }
    }

    /// <summary>Try to restore session.</summary>
    public async Task<bool> TryRestoreSessionAsync()
    {
        if (Token == null) return false;
        try
        {
            // Any failure here, including one from the transaction refresh, drops the token in
            // memory but leaves the file on disk.
            CurrentUser = await ApiService.Instance.MeAsync(Token);
            await RefreshTransactionsAsync();
            return true;
        }
        catch
        {
            Token = null;
            return false;
        }
    }

    public async Task LoginAsync(string username, string password)
    {
        var r = await ApiService.Instance.LoginAsync(username, password);
        // Token must be set before SaveToken, which writes it out unchecked.
        Token = r.Token;
        CurrentUser = r.User;
        SaveToken();
        await RefreshTransactionsAsync();
    }

    public async Task RegisterAsync(string username, string password)
    {
        var r = await ApiService.Instance.RegisterAsync(username, password);
        Token = r.Token;
        CurrentUser = r.User;
        // No transaction refresh after registering, so Transactions keeps its previous value.
        SaveToken();
    }

    public async Task SendAsync(string to, decimal amount, string note)
    {
        if (Token == null) throw new Exception("Not logged in.");
        var r = await ApiService.Instance.SendAsync(to, amount, note, Token);
        // The returned user carries the updated balance, so it replaces CurrentUser before the
        // history is fetched again.
        CurrentUser = r.User;
        // The transfer is done once the server answers, so a failed history fetch is not reported
        // as a failed send; the list catches up on the next refresh.
        try { await RefreshTransactionsAsync(); }
        catch { /* ignore */ }
    }

    public async Task RefreshTransactionsAsync()
    {
        if (Token == null) return;
        Transactions = await ApiService.Instance.TransactionsAsync(Token);
    }

    public void Logout()
    {
        Token = null;
        CurrentUser = null;
        Transactions = [];
        try
        {
            if (File.Exists(TokenPath)) File.Delete(TokenPath);
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Failure to write is ignored, so the session still works for this run but won't survive a
    /// restart.
    /// </summary>
    private void SaveToken()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TokenPath)!);
            File.WriteAllText(TokenPath, Token!);
        }
        catch { /* ignore */ }
    }

    public static readonly AuthState Instance = new();
}
