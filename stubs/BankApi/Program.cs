// Stand-in for the bank's HTTP API, which can't be had here: one process, everything in memory,
// only the calls that src/Services/ApiService.cs makes. Start it with --urls to choose where it
// listens.
var app = WebApplication.CreateBuilder(args).Build();

var passwords = new Dictionary<string, string>();
var accounts = new Dictionary<string, User>();
var sessions = new Dictionary<string, string>();
var transactions = new List<Transaction>();
var gate = new object();

IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

IResult NewSession(User user)
{
    var token = Guid.NewGuid().ToString("N");
    sessions[token] = user.Username;
    return Results.Ok(new { token, user });
}

User? Caller(HttpRequest req)
{
    var header = req.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && sessions.TryGetValue(header[7..], out var name) ? accounts[name] : null;
}

app.MapPost("/api/register", (Credentials c) =>
{
    lock (gate)
    {
        if (string.IsNullOrWhiteSpace(c.Username) || string.IsNullOrEmpty(c.Password))
            return Error(400, "Username and password are required.");
        if (accounts.ContainsKey(c.Username))
            return Error(409, "That username is already taken.");
        var user = new User(c.Username, $"RDB-{100001 + accounts.Count}", 1000m);
        passwords[c.Username] = c.Password;
        accounts[c.Username] = user;
        return NewSession(user);
    }
});

app.MapPost("/api/login", (Credentials c) =>
{
    lock (gate)
    {
        if (!passwords.TryGetValue(c.Username, out var password) || password != c.Password)
            return Error(401, "Wrong username or password.");
        return NewSession(accounts[c.Username]);
    }
});

app.MapGet("/api/me", (HttpRequest req) =>
{
    lock (gate)
        return Caller(req) is { } user ? Results.Ok(new { user }) : Error(401, "Not logged in.");
});

app.MapPost("/api/send", (HttpRequest req, Transfer t) =>
{
    lock (gate)
    {
        if (Caller(req) is not { } sender) return Error(401, "Not logged in.");
        if (!accounts.TryGetValue(t.To, out var to)) return Error(404, $"No user named {t.To}.");
        if (to.Username == sender.Username) return Error(400, "You can't send diamonds to yourself.");
        if (t.Amount <= 0) return Error(400, "The amount must be above zero.");
        if (t.Amount > sender.Balance) return Error(400, "Not enough diamonds for this transfer.");

        accounts[sender.Username] = sender = sender with { Balance = sender.Balance - t.Amount };
        accounts[to.Username] = to with { Balance = to.Balance + t.Amount };
        var transaction = new Transaction(Guid.NewGuid().ToString("N"), sender.Username, to.Username,
            t.Amount, t.Note ?? string.Empty, DateTime.UtcNow);
        transactions.Add(transaction);
        return Results.Ok(new { user = sender, transaction });
    }
});

app.MapGet("/api/transactions", (HttpRequest req) =>
{
    lock (gate)
    {
        if (Caller(req) is not { } user) return Error(401, "Not logged in.");
        var mine = transactions.Where(x => x.FromUser == user.Username || x.ToUser == user.Username).Reverse();
        return Results.Ok(new { transactions = mine.ToArray() });
    }
});

app.Run();

record Credentials(string Username, string Password);
record Transfer(string To, decimal Amount, string? Note);
record User(string Username, string AccountNumber, decimal Balance);
record Transaction(string Id, string FromUser, string ToUser, decimal Amount, string Note, DateTime CreatedAt);
