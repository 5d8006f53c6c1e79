using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Kodokuna.Launcher;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        AuthenticatedAccountSession? session = AccountSessionStore.Load();
        if (session is not null)
        {
            try
            {
                // Blocking here is safe: no form exists yet, so there is no UI context to deadlock on.
                var (validated, invalid) = AccountSessionStore.ValidateAsync(session).GetAwaiter().GetResult();
                if (invalid)
                {
                    AccountSessionStore.Clear();
                    session = null;
                }
                else AccountSessionStore.Save(validated!);
            }
            // An outage, or an answer that cannot be read, must not log the player out, so the stored
            // session is kept.
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or FormatException) { }
        }
        if (session is null) Application.Run(new AccountLoginForm());
    }
}
