/*
 * Tests the launcher's account flow: startup revalidation of a stored session, how ValidateAsync
 * reads the portal's answers, the sign-in dialog, the forgot-password link and the encrypted
 * session file. The static constructor points XDG_DATA_HOME at a fresh temporary folder before the
 * store is first used, so every session file lives under DataHome. Each portal exchange goes
 * through a Portal, which takes a free loopback port, sets KODOKUNA_PORTAL_URL to it and answers
 * one path with a fixed status and body. RunLauncher runs the real Main and reports whether the
 * dialog opened. SignIn fills and submits the dialog from its Shown event and polls with a timer.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Kodokuna.Launcher;

namespace Kodokuna.Launcher.Tests;

/// <summary>
/// One class, so its tests run one at a time: they share the session file and the portal setting.
/// </summary>
public sealed class LauncherTests
{
    /// <summary>
    /// A GUID-named folder per test run, so separate runs never share a session file.
    /// </summary>
    private static readonly string DataHome = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "kodokuna-" + Guid.NewGuid())).FullName;
    private static readonly string SessionFile = Path.Combine(DataHome, "KodokunaLauncher", "account-session.dat");
    /// <summary>
    /// Record equality lets later asserts build expected values with `with`, changing only the
    /// fields the portal returned.
    /// </summary>
    private static readonly AuthenticatedAccountSession Stored = new("token-1", Guid.NewGuid(), "ronin@exemplo.com", "Rōnin");

    // Set before AccountSessionStore first reads LocalApplicationData, so no user's session is touched.
    static LauncherTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);

    /// <summary>
    /// The steps share one session file and run in order, so each step starts from what the
    /// previous step left behind.
    /// </summary>
    [Fact]
    public void Start_RevalidatesTheStoredSession()
    {
        Guid id = Guid.NewGuid();
        AccountSessionStore.Save(Stored);
        // The answer names the account as id, while ValidateAsync_ReadsThePortalsAnswer sends
        // accountId. Main saves the refreshed session and opens no dialog.
        using (new Portal("/api/auth/me", 200, $$"""{"id":"{{id}}","displayName":"Sakura"}"""))
            Assert.False(RunLauncher());
        Assert.Equal(Stored with { AccountId = id, DisplayName = "Sakura" }, AccountSessionStore.Load());

        // Disposing at once leaves KODOKUNA_PORTAL_URL on a port nothing listens on. The
        // connection fails, Main catches HttpRequestException, and the file stays.
        new Portal("/api/auth/me", 200, "").Dispose(); // the setting now names a closed port: an outage
        Assert.False(RunLauncher());
        Assert.NotNull(AccountSessionStore.Load());

        // An answer the launcher cannot read keeps the session as an outage does.
        foreach (string body in new[] { """{"id":"conta-1"}""", "<html></html>" })
            using (new Portal("/api/auth/me", 200, body))
                Assert.False(RunLauncher());
        Assert.NotNull(AccountSessionStore.Load());

        // A 401 makes Main clear the session, which deletes the file. With no session left, Main
        // runs the login form, so RunLauncher returns true.
        using (new Portal("/api/auth/me", 401, ""))
            Assert.True(RunLauncher());
        Assert.False(File.Exists(SessionFile));
    }

    /// <summary>
    /// ValidateAsync returns (session, invalid). A 401 gives (null, true). A 503 hands back the
    /// input unchanged with false, so only a refusal logs the player out.
    /// </summary>
    [Fact]
    public async Task ValidateAsync_ReadsThePortalsAnswer()
    {
        using (new Portal("/api/auth/me", 401, ""))
            Assert.Equal((null, true), await AccountSessionStore.ValidateAsync(Stored));
        using (new Portal("/api/auth/me", 503, ""))
            Assert.Equal((Stored, false), await AccountSessionStore.ValidateAsync(Stored));
        Guid id = Guid.NewGuid();
        // `using var` keeps this portal open to the method's end, so its recorded Authorization
        // header can still be read.
        using var portal = new Portal("/api/auth/me", 200, $$"""{"accountId":"{{id}}","displayName":"Sakura"}""");
        Assert.Equal((Stored with { AccountId = id, DisplayName = "Sakura" }, false), await AccountSessionStore.ValidateAsync(Stored));
        Assert.Equal("Bearer token-1", portal.Authorization);
    }

    /// <summary>
    /// Failures end with Cancel and show a status: a fixed text for 401, and the problem body's
    /// detail field for 400.
    /// </summary>
    [Fact]
    public void LoginForm_SignsInOrShowsTheReason()
    {
        AccountSessionStore.Clear();
        using (new Portal("/api/auth/login", 401, ""))
            Assert.Equal((DialogResult.Cancel, "E-mail ou senha incorretos.", null), SignIn());
        using (new Portal("/api/auth/login", 400, """{"detail":"Informe o e-mail e a senha."}"""))
            Assert.Equal((DialogResult.Cancel, "Informe o e-mail e a senha.", null), SignIn());
        // A success answer that lacks a field or carries an id that is not a GUID is shown, not thrown.
        foreach (string body in new[] { """{"accountId":"conta-1"}""", """{"accessToken":"token-2","accountId":"conta-1"}""" })
            using (new Portal("/api/auth/login", 200, body))
                Assert.NotEqual("Verificando conta…", SignIn().Status);
        Assert.Null(AccountSessionStore.Load());

        using var portal = new Portal("/api/auth/login", 200,
            $$"""{"accessToken":"token-2","accountId":"{{Stored.AccountId}}","email":"ronin@exemplo.com","displayName":"Rōnin"}""");
        var (result, _, session) = SignIn();
        Assert.Equal(DialogResult.OK, result);
        Assert.Equal(Stored with { AccessToken = "token-2" }, session);
        // A successful sign-in also writes the session to the store, so Load returns the same
        // value.
        Assert.Equal(session, AccountSessionStore.Load());
    }

    [Fact]
    public void ForgotLink_OpensTheAccountSite()
    {
        // Mono looks a shell-executed name up on PATH as a program first, so a script at the
        // address's path stands in for the browser.
        string bin = Path.Combine(DataHome, "bin"), opened = Path.Combine(DataHome, "opened");
        // The link should open KODOKUNA_PORTAL_URL plus conta/?recuperar=1. On Unix the double
        // slash after "http:" collapses, so that name resolves to this file under bin.
        string browser = Path.Combine(bin, "http:", "portal.test", "conta", "?recuperar=1");
        Directory.CreateDirectory(Path.GetDirectoryName(browser)!);
        File.WriteAllText(browser, $"#!/bin/sh\ntouch '{opened}'\n");
        // The test waits for chmod, so the script is executable before the click.
        Process.Start("chmod", $"+x \"{browser}\"")!.WaitForExit();
        string path = Environment.GetEnvironmentVariable("PATH")!;
        // Putting bin first makes the lookup find the script before anything else on PATH. The
        // finally puts the old PATH back.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        Environment.SetEnvironmentVariable("KODOKUNA_PORTAL_URL", "http://portal.test/");
        try
        {
            using var form = new AccountLoginForm();
            LinkLabel forgot = form.Controls.OfType<LinkLabel>().Single(l => l.Text == "Esqueci minha senha");
            // OnLinkClicked is not public, so reflection raises the click without showing the
            // form.
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(forgot, [new LinkLabelLinkClickedEventArgs(forgot.Links[0])]);
            // The script runs on its own, so the test polls 50 times at 100 ms, five seconds in
            // all.
            for (int i = 0; i < 50 && !File.Exists(opened); i++) Thread.Sleep(100);
            Assert.True(File.Exists(opened));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    /// <summary>
    /// The token's text must not appear in the file's bytes. Overwriting the file with plain text
    /// makes Load return null and delete it.
    /// </summary>
    [Fact]
    public void SessionStore_KeepsTheSessionEncryptedAndDropsAnUnreadableFile()
    {
        AccountSessionStore.Save(Stored);
        Assert.Equal(Stored, AccountSessionStore.Load());
        Assert.DoesNotContain("token-1", Encoding.UTF8.GetString(File.ReadAllBytes(SessionFile)));

        File.WriteAllText(SessionFile, "corrompido");
        Assert.Null(AccountSessionStore.Load());
        Assert.False(File.Exists(SessionFile));
    }

    /// <summary>Runs the launcher's Main and tells whether it opened the sign-in dialog, which it closes.</summary>
    private static bool RunLauncher()
    {
        // Application.Idle fires only once Main's message loop is running. The handler closes
        // every open form, so Application.Run returns. If Main never calls Run, opened stays
        // false.
        bool opened = false;
        EventHandler close = (_, _) =>
        {
            // ToArray takes a copy because closing a form changes OpenForms.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
            {
                opened |= form is AccountLoginForm;
                form.Close();
            }
        };
        Application.Idle += close;
        // Main runs on the test thread. The finally detaches the handler so it cannot fire during
        // later tests.
        try { typeof(AccountSessionStore).Assembly.EntryPoint!.Invoke(null, null); }
        finally { Application.Idle -= close; }
        return opened;
    }

    /// <summary>Fills and sends the dialog; it is closed once the request is over, or after ten seconds.</summary>
    private static (DialogResult Result, string Status, AuthenticatedAccountSession? Session) SignIn()
    {
        using var form = new AccountLoginForm();
        // The boxes are taken in the order they were added to Controls: e-mail first, then
        // password.
        TextBox[] boxes = form.Controls.OfType<TextBox>().ToArray();
        Button login = form.Controls.OfType<Button>().Single(b => b.Text == "ENTRAR");
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        int ticks = 0;
        // A re-enabled button marks the end of the request. Otherwise 100 ticks of 100 ms, ten
        // seconds, close the form. Closing a modal dialog without a set result yields Cancel.
        timer.Tick += (_, _) => { if (login.Enabled || ++ticks > 100) form.Close(); };
        form.Shown += (_, _) =>
        {
            boxes[0].Text = " ronin@exemplo.com ";
            boxes[1].Text = "katana 123";
            login.PerformClick();
            timer.Start();
        };
        DialogResult result = form.ShowDialog();
        // The last Label in Controls is read as the status line.
        return (result, form.Controls.OfType<Label>().Last().Text, form.Session);
    }

    /// <summary>Stands in for the portal at KODOKUNA_PORTAL_URL: one answer at one path, 404 elsewhere.</summary>
    private sealed class Portal : IDisposable
    {
        private readonly HttpListener listener = new();
        public string? Authorization { get; private set; }

        public Portal(string path, int status, string body)
        {
            // Port 0 lets the system pick a free port. The probe stops at once so HttpListener can
            // bind the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            listener.Prefixes.Add(url);
            listener.Start();
            Environment.SetEnvironmentVariable("KODOKUNA_PORTAL_URL", url);
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    // Only the latest request's header is kept.
                    Authorization = context.Request.Headers["Authorization"];
                    // Any other path gets 404 with an empty body.
                    bool found = context.Request.Url.AbsolutePath == path;
                    byte[] bytes = Encoding.UTF8.GetBytes(found ? body : "");
                    context.Response.StatusCode = found ? status : 404;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// KODOKUNA_PORTAL_URL is left pointing at the closed port, which the startup test uses as
        /// an outage.
        /// </summary>
        public void Dispose() => listener.Close();
    }
}
