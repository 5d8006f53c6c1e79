// Stand-in for the account portal, the sign-in service that the launcher talks to. It is not the
// real service: it signs in the accounts of accounts.json and revalidates the tokens it issued,
// which live in memory only, so a restarted portal refuses every stored launcher session.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var accounts = JsonSerializer.Deserialize<Account[]>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json")), JsonSerializerOptions.Web)!;
var tokens = new ConcurrentDictionary<string, Account>();

app.MapPost("/api/auth/login", (LoginRequest request) =>
{
    if (string.IsNullOrWhiteSpace(request.Email) || string.IsNullOrWhiteSpace(request.Password))
        return Results.Problem("Informe o e-mail e a senha.", statusCode: StatusCodes.Status400BadRequest);
    Account? account = accounts.FirstOrDefault(a => string.Equals(a.Email, request.Email, StringComparison.OrdinalIgnoreCase));
    if (account is null || account.Password != request.Password)
        return Results.Unauthorized();
    string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    tokens[token] = account;
    return Results.Ok(new { accessToken = token, accountId = account.Id, account.Email, account.DisplayName });
});

app.MapGet("/api/auth/me", (HttpRequest request) =>
{
    string header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal) && tokens.TryGetValue(header["Bearer ".Length..], out Account? account)
        ? Results.Ok(new { account.Id, account.Email, account.DisplayName })
        : Results.Unauthorized();
});

app.Run();

internal sealed record Account(Guid Id, string Email, string Password, string DisplayName);

internal sealed record LoginRequest(string? Email, string? Password);
