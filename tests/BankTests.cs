/*
 * Drives the client's view models against the in-memory bank server, which the static constructor
 * starts in this process before any test runs. The server's state and the AuthState singleton live
 * for the whole run, so each test registers fresh random users rather than relying on a clean
 * server. RegisterNew logs out before registering, so a test starts from its own session whatever
 * the previous test left behind. The token file sits in a temporary config folder, which lets the
 * tests check that it is saved, read back and deleted.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using RedDiamondBankWin.Services;
using RedDiamondBankWin.ViewModels;
using Xunit;

namespace RedDiamondBankWin.Tests;

/// <summary>
/// One test a job, through the view models as the windows use them, against the stand-in server
/// from stubs/BankApi started in this process. The tests share AuthState, so they stay in one class.
/// </summary>
public class BankTests
{
    /// <summary>
    /// Seven characters, enough to pass the six-character minimum that CreateAccount checks.
    /// </summary>
    private const string Password = "secret1";
    /// <summary>
    /// The tests expect AuthState to keep the session token here, under the XDG_CONFIG_HOME folder
    /// set below.
    /// </summary>
    private static readonly string TokenFile;

    static BankTests()
    {
        // Binding to port 0 lets the OS pick a free port; the listener is stopped right away so
        // the server can take that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        var config = Directory.CreateTempSubdirectory().FullName;
        TokenFile = Path.Combine(config, "RedDiamondBank", "token.txt");
        // Both variables are set in the static constructor, so they are in place before the first
        // test runs.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        Environment.SetEnvironmentVariable("BANK_API_URL", url + "/api/");

        // The server's entry point runs until the process ends, so it runs on a background thread,
        // which does not keep the test process alive.
        var server = Assembly.Load("BankApi").EntryPoint!;
        new Thread(() => server.Invoke(null, [new[] { "--urls", url }])) { IsBackground = true }.Start();
        using var http = new HttpClient();
        // Any HTTP response, even a 404, means the server is up; a refused connection surfaces
        // from Wait as an AggregateException. After 100 waits of 100 ms the filter stops matching
        // and the exception escapes the static constructor.
        for (var tries = 0; ; tries++)
        {
            try { http.GetAsync(url).Wait(); break; }
            catch (AggregateException) when (tries < 100) { Thread.Sleep(100); }
        }
    }

    /// <summary>
    /// Eight hex characters from a new GUID keep names apart, because every test's users stay on
    /// the shared server.
    /// </summary>
    private static string NewName() => "user" + Guid.NewGuid().ToString("N")[..8];

    private static async Task<string> RegisterNew()
    {
        AuthState.Instance.Logout();
        var name = NewName();
        await AuthState.Instance.RegisterAsync(name, Password);
        return name;
    }

    /// <summary>
    /// Empty fields and a three-character password are rejected without raising LoginSucceeded.
    /// Registering the same name a second time shows the server's conflict message and leaves the
    /// count at 1.
    /// </summary>
    [Fact]
    public async Task CreateAccount()
    {
        var vm = new LoginViewModel();
        var succeeded = 0;
        vm.LoginSucceeded += () => succeeded++;

        await vm.CreateAccountCommand.ExecuteAsync(null);
        Assert.Equal("Please enter a username and password.", vm.Status);
        vm.Username = NewName();
        vm.Password = "abc";
        await vm.CreateAccountCommand.ExecuteAsync(null);
        Assert.Equal("Password must be at least 6 characters.", vm.Status);
        Assert.Equal(0, succeeded);

        vm.Password = Password;
        await vm.CreateAccountCommand.ExecuteAsync(null);
        Assert.Equal(1, succeeded);
        Assert.Equal(vm.Username, AuthState.Instance.CurrentUser!.Username);

        await vm.CreateAccountCommand.ExecuteAsync(null);
        Assert.Equal("That username is already taken.", vm.Status);
        Assert.Equal(1, succeeded);
    }

    /// <summary>
    /// A whitespace-only username gets the view model's own message, which differs in wording from
    /// CreateAccount's. The 1000 balance is the starting balance the server gives every new
    /// account.
    /// </summary>
    [Fact]
    public async Task LogIn()
    {
        var name = await RegisterNew();
        AuthState.Instance.Logout();
        var vm = new LoginViewModel { Username = "  ", Password = Password };
        var succeeded = 0;
        vm.LoginSucceeded += () => succeeded++;

        await vm.LoginCommand.ExecuteAsync(null);
        Assert.Equal("Please enter username and password.", vm.Status);
        vm.Username = name;
        vm.Password = "wrong-password";
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.Equal("Wrong username or password.", vm.Status);
        Assert.Equal(0, succeeded);

        vm.Password = Password;
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.Equal(1, succeeded);
        var main = new MainViewModel();
        Assert.Equal($"Welcome back, {name}!", main.WelcomeMessage);
        Assert.Equal($"{1000m:N0} ◆", main.BalanceDisplay);
        Assert.Equal($"Account: {AuthState.Instance.CurrentUser!.AccountNumber}", main.AccountDisplay);
    }

    [Fact]
    public async Task RestoreSession()
    {
        var name = await RegisterNew();
        // A new AuthState reads the saved token as the next start of the program does.
        AuthState NextStart() => (AuthState)Activator.CreateInstance(typeof(AuthState), nonPublic: true)!;

        // The fresh instance shares no memory with AuthState.Instance, so its success shows the
        // token was read back from the file.
        var restored = NextStart();
        Assert.True(await restored.TryRestoreSessionAsync());
        Assert.Equal(name, restored.CurrentUser!.Username);

        // A token the server does not know makes restoring fail.
        File.WriteAllText(TokenFile, "unknown-token");
        Assert.False(await NextStart().TryRestoreSessionAsync());
        // Logging out deletes the file, so there is nothing left to restore.
        AuthState.Instance.Logout();
        Assert.False(await NextStart().TryRestoreSessionAsync());
    }

    /// <summary>
    /// An amount of 0 is rejected locally. An amount of 5000 exceeds the 1000 starting balance, so
    /// the server refuses it and the fields are kept for correction. A transfer of 25 leaves 1000 −
    /// 25 = 975 and clears the fields.
    /// </summary>
    [Fact]
    public async Task Send()
    {
        var sender = await RegisterNew();
        var recipient = NewName();
        await ApiService.Instance.RegisterAsync(recipient, Password);
        var vm = new MainViewModel();
        vm.ShowSendCommand.Execute(null);
        Assert.True(vm.IsSendVisible);

        vm.Recipient = recipient;
        vm.AmountText = "0";
        await vm.SendCommand.ExecuteAsync(null);
        Assert.Equal("Enter a recipient and valid amount.", vm.SendStatus);
        vm.AmountText = "5000";
        await vm.SendCommand.ExecuteAsync(null);
        Assert.Equal("Not enough diamonds for this transfer.", vm.SendStatus);
        Assert.Equal((recipient, "5000"), (vm.Recipient, vm.AmountText));

        vm.AmountText = "25";
        vm.Note = "lunch";
        await vm.SendCommand.ExecuteAsync(null);
        Assert.Equal($"Sent 25 ◆ to {recipient}.", vm.SendStatus);
        Assert.Equal($"{975m:N0} ◆", vm.BalanceDisplay);
        var tx = Assert.Single(vm.Transactions);
        Assert.Equal((sender, recipient, 25m, "lunch"), (tx.FromUser, tx.ToUser, tx.Amount, tx.Note));
        Assert.Equal("", vm.Recipient + vm.AmountText + vm.Note);

        // Cancelling hides the form and clears the typed amount and the status line.
        vm.AmountText = "1";
        vm.CancelSendCommand.Execute(null);
        Assert.False(vm.IsSendVisible);
        Assert.Equal("", vm.AmountText + vm.SendStatus);
    }

    [Fact]
    public async Task RefreshTransactions()
    {
        var name = await RegisterNew();
        var vm = new MainViewModel();
        Assert.Empty(vm.Transactions);

        // The transfer goes straight through ApiService, so the view model learns of it only
        // through its refresh.
        var other = await ApiService.Instance.RegisterAsync(NewName(), Password);
        await ApiService.Instance.SendAsync(name, 40m, "gift", other.Token);
        await vm.RefreshTransactionsCommand.ExecuteAsync(null);
        var tx = Assert.Single(vm.Transactions);
        Assert.Equal((other.User.Username, name, 40m), (tx.FromUser, tx.ToUser, tx.Amount));

        // A session the server no longer knows makes the refresh fail; the error is shown, not thrown.
        typeof(AuthState).GetProperty(nameof(AuthState.Token))!.SetValue(AuthState.Instance, "expired");
        // The failed refresh puts the server's message in SendStatus and keeps the list it had.
        await vm.RefreshTransactionsCommand.ExecuteAsync(null);
        Assert.Equal("Not logged in.", vm.SendStatus);
        Assert.Single(vm.Transactions);
    }

    /// <summary>
    /// Registering saved a token file, and logging out must raise LoggedOut once and clear the
    /// user, the token and the file.
    /// </summary>
    [Fact]
    public async Task LogOut()
    {
        await RegisterNew();
        Assert.True(File.Exists(TokenFile));
        var vm = new MainViewModel();
        var loggedOut = 0;
        vm.LoggedOut += () => loggedOut++;

        vm.LogoutCommand.Execute(null);
        Assert.Equal(1, loggedOut);
        Assert.Null(AuthState.Instance.CurrentUser);
        Assert.Null(AuthState.Instance.Token);
        Assert.False(File.Exists(TokenFile));
    }
}
