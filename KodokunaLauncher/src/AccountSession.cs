using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Kodokuna.Launcher;

internal sealed record AuthenticatedAccountSession(string AccessToken, Guid AccountId, string Email, string DisplayName);

internal static class AccountSessionStore
{
    private const string PortalEnvironmentName = "KODOKUNA_PORTAL_URL";
    private static string AccountApiMe => PortalUrl + "api/auth/me";
    // This entropy is not a credential. It merely binds the encrypted blob to
    // this application; Windows DPAPI performs the actual per-user encryption.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PriveMex.KodokunaLauncher.AccountSession.v1");
    private static readonly string SessionPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "KodokunaLauncher", "account-session.dat");

    /// <summary>
    /// The portal's base address, ending in a slash: KODOKUNA_PORTAL_URL when it is set and not
    /// blank, else the public portal. Read on every use, so a change takes effect at once.
    /// </summary>
    internal static string PortalUrl
    {
        get
        {
            string? configured = Environment.GetEnvironmentVariable(PortalEnvironmentName);
            return string.IsNullOrWhiteSpace(configured) ? "https://game-portal.example/" : configured.TrimEnd('/') + "/";
        }
    }

    public static AuthenticatedAccountSession? Load()
    {
        if (!File.Exists(SessionPath)) return null;
        try
        {
            byte[] encrypted = File.ReadAllBytes(SessionPath);
            // DPAPI with CurrentUser scope: a file copied to another Windows account or machine
            // fails here with CryptographicException, which the catch below treats as a missing
            // session.
            byte[] plain = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<AuthenticatedAccountSession>(plain);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            // Any unreadable, foreign or malformed file is deleted so the next launch does not
            // retry it; the caller just sees no session.
            Clear();
            return null;
        }
    }

    public static void Save(AuthenticatedAccountSession session)
    {
        string? dir = Path.GetDirectoryName(SessionPath);
        if (string.IsNullOrWhiteSpace(dir)) throw new IOException("Não foi possível determinar a pasta da sessão.");
        Directory.CreateDirectory(dir);
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(session);
        byte[] encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
        // Writing to a sibling temp file and then moving it over the target means a crash
        // mid-write leaves the old session file intact rather than a truncated one.
        string temp = SessionPath + ".tmp";
        File.WriteAllBytes(temp, encrypted);
        File.Move(temp, SessionPath, overwrite: true);
        // The plaintext JSON holds the access token, so it is wiped once the encrypted copy is on
        // disk; the encrypted array is not sensitive.
        CryptographicOperations.ZeroMemory(plain);
    }

    public static void Clear()
    {
        try
        {
            // Also removes a leftover temp file from an interrupted Save. Failures are swallowed
            // because Clear is called from Load's error path and must not throw there.
            if (File.Exists(SessionPath)) File.Delete(SessionPath);
            string temp = SessionPath + ".tmp";
            if (File.Exists(temp)) File.Delete(temp);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Invalid is true only for 401, meaning the token was rejected and the caller should drop it.
    /// Any other non-success status keeps the stored session unchanged, so an outage does not log
    /// the player out. Network errors and timeouts propagate as exceptions.
    /// </summary>
    public static async Task<(AuthenticatedAccountSession? Session, bool Invalid)> ValidateAsync(
        AuthenticatedAccountSession session, CancellationToken cancellationToken = default)
    {
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(7) };
        using var request = new HttpRequestMessage(HttpMethod.Get, AccountApiMe);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        using HttpResponseMessage response = await client.SendAsync(request, cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) return (null, true);
        if (!response.IsSuccessStatusCode) return (session, false);

        using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using JsonDocument doc = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        JsonElement root = doc.RootElement;
        // The id is taken from "id", else "accountId", else the stored value; a string that is not
        // a valid GUID throws FormatException here.
        Guid id = root.TryGetProperty("id", out JsonElement idValue) && idValue.ValueKind == JsonValueKind.String
            ? idValue.GetGuid()
            : root.TryGetProperty("accountId", out JsonElement accountIdValue) && accountIdValue.ValueKind == JsonValueKind.String
                ? accountIdValue.GetGuid()
                : session.AccountId;
        // A missing or null field keeps the stored value, so a partial response never blanks out
        // email or display name.
        string email = root.TryGetProperty("email", out JsonElement emailValue) ? emailValue.GetString() ?? session.Email : session.Email;
        string display = root.TryGetProperty("displayName", out JsonElement displayValue) ? displayValue.GetString() ?? session.DisplayName : session.DisplayName;
        return (session with { AccountId = id, Email = email, DisplayName = display }, false);
    }
}

internal sealed class AccountLoginForm : Form
{
    private static string LoginUrl => AccountSessionStore.PortalUrl + "api/auth/login";
    private static string SiteAccountUrl => AccountSessionStore.PortalUrl;
    /// <summary>
    /// One shared client for all dialogs; per-request clients would each hold their own
    /// connections.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly TextBox email = new();
    private readonly TextBox password = new();
    private readonly Label status = new();
    private readonly Button login = new();
    private readonly LinkLabel register = new();
    private readonly LinkLabel forgot = new();
    public AuthenticatedAccountSession? Session { get; private set; }

    public AccountLoginForm()
    {
        Text = "Entrar · KODOKU NA RŌNIN";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new System.Drawing.Size(480, 410);
        BackColor = System.Drawing.Color.FromArgb(11, 14, 19);
        ForeColor = System.Drawing.Color.FromArgb(235, 227, 211);
        Font = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Regular);
        var title = new Label
        {
            Text = "KODOKU NA RŌNIN",
            Font = new System.Drawing.Font("Georgia", 21f),
            ForeColor = System.Drawing.Color.FromArgb(226, 188, 111),
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Bounds = new System.Drawing.Rectangle(30, 30, 420, 42),
        };
        var sub = new Label
        {
            Text = "Entre com sua conta PriveMex",
            ForeColor = System.Drawing.Color.FromArgb(195, 188, 173),
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Bounds = new System.Drawing.Rectangle(30, 74, 420, 28),
        };
        ConfigureLabel("E-MAIL", 42, 120);
        ConfigureInput(email, 42, 144, false, "email");
        ConfigureLabel("SENHA", 42, 195);
        ConfigureInput(password, 42, 219, true, "current-password");
        login.Text = "ENTRAR";
        login.Bounds = new System.Drawing.Rectangle(42, 279, 396, 48);
        login.FlatStyle = FlatStyle.Flat;
        login.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(211, 169, 93);
        login.BackColor = System.Drawing.Color.FromArgb(115, 75, 27);
        login.ForeColor = System.Drawing.Color.FromArgb(255, 241, 207);
        login.Font = new System.Drawing.Font("Georgia", 12f, System.Drawing.FontStyle.Bold);
        // async void-style handler: LoginAsync catches the expected failures itself, so only
        // exception types outside its filter escape to the UI thread.
        login.Click += async (_, _) => await LoginAsync();
        // Enter in either text box triggers the login button.
        AcceptButton = login;
        forgot.Text = "Esqueci minha senha";
        forgot.LinkColor = System.Drawing.Color.FromArgb(222, 185, 112);
        forgot.ActiveLinkColor = System.Drawing.Color.FromArgb(255, 228, 168);
        forgot.Bounds = new System.Drawing.Rectangle(42, 340, 180, 24);
        forgot.LinkClicked += (_, _) => OpenSite("conta/?recuperar=1");
        register.Text = "Criar conta no site";
        register.LinkColor = System.Drawing.Color.FromArgb(222, 185, 112);
        register.ActiveLinkColor = System.Drawing.Color.FromArgb(255, 228, 168);
        register.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
        register.Bounds = new System.Drawing.Rectangle(258, 340, 180, 24);
        register.LinkClicked += (_, _) => OpenSite("conta/");
        status.ForeColor = System.Drawing.Color.FromArgb(222, 185, 112);
        status.Bounds = new System.Drawing.Rectangle(42, 369, 396, 24);
        status.AutoEllipsis = true;
        Controls.AddRange([title, sub, email, password, login, forgot, register, status]);
        Shown += (_, _) => email.Focus();
    }

    private void ConfigureLabel(string text, int x, int y) => Controls.Add(new Label
    {
        Text = text,
        ForeColor = System.Drawing.Color.FromArgb(215, 177, 102),
        Bounds = new System.Drawing.Rectangle(x, y, 396, 21),
        Font = new System.Drawing.Font("Segoe UI", 8.5f, System.Drawing.FontStyle.Bold),
    });

    private static void ConfigureInput(TextBox box, int x, int y, bool hidden, string autocomplete)
    {
        box.Bounds = new System.Drawing.Rectangle(x, y, 396, 37);
        box.BackColor = System.Drawing.Color.FromArgb(27, 29, 32);
        box.ForeColor = System.Drawing.Color.FromArgb(243, 234, 215);
        box.BorderStyle = BorderStyle.FixedSingle;
        box.Font = new System.Drawing.Font("Segoe UI", 11f);
        box.UseSystemPasswordChar = hidden;
#if NET
        box.PlaceholderText = hidden ? "Senha" : "nome@exemplo.com";
#endif
    }

    private async Task LoginAsync()
    {
        // Disabled during the request so repeated clicks or Enter presses cannot send overlapping
        // logins.
        login.Enabled = false;
        status.ForeColor = System.Drawing.Color.FromArgb(205, 194, 171);
        status.Text = "Verificando conta…";
        try
        {
            // Only the e-mail is trimmed; the password is sent exactly as typed, since spaces may
            // be part of it.
            using var response = await Http.PostAsJsonAsync(LoginUrl, new { email = email.Text.Trim(), password = password.Text });
            string json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                string message = ReadMessage(json, response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                    ? "E-mail ou senha incorretos." : "Não foi possível acessar o serviço de contas.");
                // Thrown so the server's message, or the fallback, reaches the same status-label
                // path as network failures.
                throw new InvalidOperationException(message);
            }
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // GetProperty throws KeyNotFoundException when a field is absent, and GetGuid a
            // FormatException for an id that is not a GUID; both are shown like any other failure.
            // A null token or text becomes an empty string.
            Session = new AuthenticatedAccountSession(
                root.GetProperty("accessToken").GetString() ?? "",
                root.GetProperty("accountId").GetGuid(),
                root.GetProperty("email").GetString() ?? "",
                root.GetProperty("displayName").GetString() ?? "");
            // The session is persisted before the dialog closes; if saving fails the dialog stays
            // open with the error shown and Session is already set.
            AccountSessionStore.Save(Session);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException or System.Collections.Generic.KeyNotFoundException or FormatException or IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            status.ForeColor = System.Drawing.Color.FromArgb(232, 142, 126);
            status.Text = ex.Message;
        }
        finally
        {
            // Close() in the success path disposes the form, so the button is only touched while
            // it still exists.
            if (!IsDisposed) login.Enabled = true;
        }
    }

    /// <summary>
    /// Prefers the server's "message", then "detail", when the error body is a JSON object with a
    /// string value; a non-JSON body falls back to the fixed text.
    /// </summary>
    private static string ReadMessage(string json, string fallback)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            foreach (string name in new[] { "message", "detail" })
            {
                if (doc.RootElement.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String)
                    return value.GetString() ?? fallback;
            }
        }
        catch (JsonException) { }
        return fallback;
    }

    private static void OpenSite(string fragment)
    {
        // UseShellExecute is required on .NET to open a URL in the default browser. Failures are
        // ignored because a missing browser should not break the login dialog.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(SiteAccountUrl + fragment) { UseShellExecute = true }); }
        catch { }
    }
}
