/*
 * Wraps the bank's HTTP JSON API in one shared client. Each public method names an endpoint and
 * hands a body and, where needed, a bearer token to PostAsync or GetAsync. Those send the request,
 * turn any non-success status into an exception through EnsureSuccess, and deserialize the reply
 * with the shared serializer options. The me and transactions replies come wrapped in records,
 * whose single field is unwrapped before returning.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace RedDiamondBankWin.Services;

public record ApiTransaction(
    string Id,
    string FromUser,
    string ToUser,
    decimal Amount,
    string Note,
    DateTime CreatedAt);

public record AuthResponse(string Token, ApiUser User);
public record MeResponse(ApiUser User);
public record SendResponse(ApiUser User, ApiTransaction Transaction);
public record TransactionsResponse(ApiTransaction[] Transactions);

public class ApiService
{
    private readonly HttpClient _http;
    /// <summary>
    /// Outgoing anonymous bodies get camelCase names such as to, amount and note, and reply
    /// properties are matched regardless of case.
    /// </summary>
    private readonly JsonSerializerOptions _opts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    private ApiService()
    {
        // Paths given to requests are relative and have no leading slash, so they resolve under
        // the api/ segment of this base address. BANK_API_URL, when set, replaces it.
        _http = new HttpClient
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("BANK_API_URL") ?? "https://bank-api.example/api/")
        };
    }

    public async Task<AuthResponse> LoginAsync(string username, string password)
        => await PostAsync<AuthResponse>("login", new { username, password });

    public async Task<AuthResponse> RegisterAsync(string username, string password)
        => await PostAsync<AuthResponse>("register", new { username, password });

    public async Task<ApiUser> MeAsync(string token)
    {
        var res = await GetAsync<MeResponse>("me", token);
        return res.User;
    }

    public async Task<SendResponse> SendAsync(string to, decimal amount, string note, string token)
        => await PostAsync<SendResponse>("send", new { to, amount, note }, token);

    public async Task<ApiTransaction[]> TransactionsAsync(string token)
    {
        var res = await GetAsync<TransactionsResponse>("transactions", token);
        return res.Transactions;
    }

    private async Task<T> PostAsync<T>(string path, object body, string? token = null)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = JsonContent.Create(body, options: _opts)
        };
        // Login and register pass no token, so their requests carry no Authorization header.
        if (token != null)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        var resp = await _http.SendAsync(req);
        await EnsureSuccess(resp);
        return (await resp.Content.ReadFromJsonAsync<T>(_opts))!;
    }

    private async Task<T> GetAsync<T>(string path, string token)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, path);
        // Unlike PostAsync, every GET sends the bearer token unconditionally.
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        var resp = await _http.SendAsync(req);
        await EnsureSuccess(resp);
        return (await resp.Content.ReadFromJsonAsync<T>(_opts))!;
    }

    private static async Task EnsureSuccess(HttpResponseMessage resp)
    {
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            string msg;
            try
            {
                var root = JsonDocument.Parse(body).RootElement;
                // A body of {"error":"Insufficient funds"} becomes an exception with that text. A
                // non-JSON body, a missing error property or a non-string value lands in the catch
                // and yields the generic message.
                msg = root.GetProperty("error").GetString() ?? "Request failed.";
            }
            catch { msg = "Request failed."; }
            throw new Exception(msg);
        }
    }

    /// <summary>
    /// This is the only instance, since the constructor is private, so every caller shares one
    /// HttpClient and base address.
    /// </summary>
    public static readonly ApiService Instance = new();
}
