/*
 * Lets the user set up a sender e-mail account and edit the organizer e-mail templates. The sender
 * can be a Google or Microsoft OAuth account or SMTP settings typed into the page. The constructor
 * fills the placeholder hint, loads the stored SMTP settings and builds the status view; the
 * templates are reloaded from the repository each time the page appears. Every account change ends
 * in RefreshStatus, which rebuilds the status text and button visibility. Sign-in and test sending
 * run through WithBusyAsync, which shows the spinner and locks the buttons until the action
 * finishes.
 */
using Congregation.App.Onboarding;
using Congregation.App.Storage;
using Congregation.Core.Entities;

namespace Congregation.App;

/// <summary>
/// Összefoglaló e-mail fiók: gomb + e-mailcím, háttérben Google / Microsoft OAuth; ha egyik sem elérhető, beépített SMTP.
/// </summary>
public partial class EmailSettingsPage : ContentPage
{
    /// <summary>
    /// Holds the Google, Microsoft and Smtp senders, plus the combined IsConfigured, SenderAddress
    /// and SendAsync used by the test send.
    /// </summary>
    private readonly EmailService _email;
    private readonly CongregationRepositoryProvider _repositoryProvider;

    public EmailSettingsPage(EmailService email, CongregationRepositoryProvider repositoryProvider)
    {
        InitializeComponent();
        _email              = email;
        _repositoryProvider = repositoryProvider;
        // Each placeholder becomes "Token (Description)", and the entries are joined with two
        // spaces.
        PlaceholderHint.Text = "Behelyettesíthető mezők: " +
            string.Join("  ", EmailTemplates.Placeholders.Select(p => p.Token + " (" + p.Description + ")"));
        LoadAccount();
        RefreshStatus();
    }

    /// <summary>
    /// async void: an exception from loading the templates here is caught and shown as
    /// an alert.
    /// </summary>
    protected override async void OnAppearing()
    {   // A szervezői sablonokat minden megnyitáskor a legfrissebb verzióról mutatjuk.
        base.OnAppearing();
        try { await LoadTemplatesAsync(); }
        catch (Exception ex) { await DisplayAlert("Hiba", ex.Message, "OK"); }
    }

    // --- Feladó fiók (SMTP) ---------------------------------------------------------------

    private void LoadAccount()
    {
        EmailEntry.Text       = _email.Smtp.SenderAddress;
        // PasswordEntry is never filled from the stored config, so saving the account again
        // requires typing the password again, because OnSaveAccount rejects an empty one.
        var cfg = _email.Smtp.LoadConfig();
        HostEntry.Text        = cfg.Host;
        PortEntry.Text        = cfg.Port.ToString();
        DisplayNameEntry.Text = cfg.DisplayName;
    }

    private void RefreshStatus()
    {
        // The Google card is shown only when the device idiom is Desktop.
        GoogleCard.IsVisible = DeviceInfo.Current.Idiom == DeviceIdiom.Desktop;
        var googleIn    = _email.Google.IsSignedIn;
        var withMicro   = _email.Microsoft.IsSignedIn;
        var hasSender   = _email.Smtp.IsConfigured;

        // Picks one sender in priority order: Google, then Microsoft, then SMTP. For example, with
        // both Google and SMTP configured, only the Google address is shown.
        StatusLabel.Text = googleIn
            ? "✅ Feladó fiók (Google): " + _email.Google.SenderAddress
            : withMicro
                ? "✅ Feladó fiók (Microsoft): " + _email.Microsoft.SenderAddress
                : hasSender
                    ? "✅ Feladó fiók (SMTP): " + _email.Smtp.SenderAddress
                    : "❌ Nincs beállítva feladó e-mail fiók ezen a gépen.";

        // Once either OAuth account is signed in, both sign-in buttons are hidden, so only one
        // OAuth account can be added at a time from this page.
        GoogleSignInButton.IsVisible    = _email.Google.IsAvailable    && !googleIn && !withMicro;
        MicrosoftSignInButton.IsVisible = _email.Microsoft.IsAvailable && !withMicro && !googleIn;
        GoogleSignOutButton.IsVisible   = googleIn;
        MicrosoftSignOutButton.IsVisible = withMicro;
        // The SMTP sign-out button depends only on the SMTP config, so it can appear alongside an
        // OAuth sign-out button.
        SmtpSignOutButton.IsVisible     = hasSender;

        // Without a client id for this build the sign-in buttons stay hidden; say why.
        if (!_email.Google.IsAvailable)
            StatusLabel.Text += "\n(A Google-belépés nincs bekonfigurálva ehhez a buildhez.)";
        if (!_email.Microsoft.IsAvailable)
            StatusLabel.Text += "\n(A Microsoft-belépés nincs bekonfigurálva ehhez a buildhez.)";

        // Only the combined flag is checked here, so any one configured sender enables the test
        // send.
        TestButton.IsEnabled = _email.IsConfigured;
    }

    private async void OnEmailUnfocused(object? sender, FocusEventArgs e)
    {   // Ha a host mező üres, találgatunk a címből.
        var domain = (EmailEntry.Text ?? "").Trim().ToLowerInvariant().Split('@')[^1];
        if (domain is "outlook.com" or "hotmail.com" or "live.com")
            await DisplayAlert("Outlook / Hotmail / Live", "A Microsoft csak OAuth-on keresztül engedi az SMTP-t. Próbáld a felső Google gombból.", "OK");
        // The Outlook warning above appears whatever the host field holds, but a host the user
        // already typed is never overwritten by a guess.
        if (!string.IsNullOrWhiteSpace(HostEntry.Text)) return;
        var (host, port) = SmtpEmailSender.GuessServer(EmailEntry.Text ?? "");
        // An empty guessed host means the domain is not recognised, so both fields are left
        // unchanged.
        if (host.Length > 0) { HostEntry.Text = host; PortEntry.Text = port.ToString(); }
    }

    private async void OnGoogleSignIn(object? sender, EventArgs e)
    {
        await WithBusyAsync(async () =>
        {
            try
            {
                StatusLabel.Text = "Megnyílik a böngésző a Google-bejelentkezéshez...";
                var who = await _email.Google.SignInAsync();
                // The progress text set above does not stay, because WithBusyAsync calls
                // RefreshStatus when the action finishes.
                await DisplayAlert("Bejelentkezés", string.IsNullOrWhiteSpace(who) ? "Sikeres bejelentkezés." : $"Bejelentkezve: {who}", "OK");
            }
            catch (Exception ex) { await DisplayAlert("Bejelentkezés", $"Sikertelen: {ex.Message}", "OK"); }
        });
    }

    private async void OnGoogleSignOut(object? sender, EventArgs e)
    {
        // Choosing "Mégse" returns before anything changes.
        if (!await DisplayAlert("Kijelentkezés", "Biztosan kijelentkezteted a Google-fiókot erről a gépről?", "Kijelentkezés", "Mégse")) return;
        _email.Google.SignOut();
        RefreshStatus();
    }

    private async void OnMicrosoftSignIn(object? sender, EventArgs e)
    {
        await WithBusyAsync(async () =>
        {
            try
            {
                StatusLabel.Text = "Megnyílik a böngésző a Microsoft-bejelentkezéshez...";
                var who = await _email.Microsoft.SignInAsync(EmailEntry.Text);   // a feladó címe előre kitöltve
                await DisplayAlert("Bejelentkezés", string.IsNullOrWhiteSpace(who) ? "Sikeres bejelentkezés." : $"Bejelentkezve: {who}", "OK");
            }
            catch (Exception ex) { await DisplayAlert("Bejelentkezés", $"Sikertelen: {ex.Message}", "OK"); }
        });
    }

    private async void OnMicrosoftSignOut(object? sender, EventArgs e)
    {
        if (!await DisplayAlert("Kijelentkezés", "Biztosan kijelentkezteted a Microsoft-fiókot erről a gépről?", "Kijelentkezés", "Mégse")) return;
        _email.Microsoft.SignOut();
        RefreshStatus();
    }

    // --- E-mail-sablonok ------------------------------------------------------------------

    private async Task LoadTemplatesAsync()
    {
        var repo = await _repositoryProvider.GetRepositoryAsync();
        // If the repository has no stored templates, a new EmailTemplates supplies the values
        // shown.
        var t = await repo.GetEmailTemplatesAsync() ?? new EmailTemplates();
        MessageSubject.Text      = t.MessageSubject;
        MessageBody.Text         = t.MessageBody;
        AssignmentSubject.Text   = t.AssignmentSubject;
        AssignmentBody.Text      = t.AssignmentBody;
        ReminderSubject.Text     = t.ReminderSubject;
        ReminderBody.Text        = t.ReminderBody;
        AutoSendCheck.IsChecked  = t.AutoSendAssignmentEmails;
        AppLinkEntry.Text        = t.AppDownloadLink;
    }

    private async void OnSaveAccount(object? sender, EventArgs e)
    {
        var email = EmailEntry.Text?.Trim() ?? "";
        var pass  = PasswordEntry.Text ?? "";
        var host  = HostEntry.Text?.Trim() ?? "";
        // An empty host is guessed from the address. If the guess is also empty, the check below
        // rejects the save.
        if (host.Length == 0) host = SmtpEmailSender.GuessServer(email).Host;
        // A port that fails to parse or is not positive falls back to 587. For example, "abc" or
        // "0" both become 587.
        if (!int.TryParse(PortEntry.Text?.Trim(), out var port) || port <= 0) port = 587;

        if (email.Length == 0 || pass.Length == 0 || host.Length == 0)
        {
            await DisplayAlert("Feladó fiók", "Add meg legalább az e-mail címet, a jelszót és az SMTP-szervert.", "OK");
            return;
        }

        _email.Smtp.SaveConfig(email, pass, host, port, DisplayNameEntry.Text);
        // Writes the normalized port and the guessed host back, so the fields show exactly what
        // was saved.
        PortEntry.Text = port.ToString();
        HostEntry.Text = host;
        RefreshStatus();
        await DisplayAlert("Feladó fiók", "Mentve. Küldj egy teszt e-mailt az ellenőrzéshez.", "OK");
    }

    private async void OnTestSend(object? sender, EventArgs e)
    {
        var to = TestToEntry.Text?.Trim() ?? "";
        // With no recipient given, the test goes to the sender's own address.
        if (to.Length == 0) to = _email.SenderAddress ?? "";   // magunknak, ha nincs más megadva
        if (to.Length == 0) { await DisplayAlert("Teszt e-mail", "Nincs címzett és nem ismert a feladó címe.", "OK"); return; }

        await WithBusyAsync(async () =>
        {
            try
            {
                await _email.SendAsync(to, "TalreVio teszt e-mail",
                    "Ez egy teszt e-mail a TalreVio rendszerből. Ha megkaptad, a feladó fiók működik.");
                await DisplayAlert("Teszt e-mail", "Elküldve ide: " + to, "OK");
            }
            catch (Exception ex) { await DisplayAlert("Teszt e-mail", "Sikertelen: " + ex.Message, "OK"); }
        });
    }

    private void OnSmtpSignOut(object? sender, EventArgs e)
    {
        _email.Smtp.Clear();
        // The chained assignment clears all four fields; the password field is included, so
        // nothing typed remains on screen.
        EmailEntry.Text = PasswordEntry.Text = HostEntry.Text = DisplayNameEntry.Text = "";
        // Resets to 587, the same default OnSaveAccount uses.
        PortEntry.Text = "587";
        RefreshStatus();
    }

    private async void OnSaveTemplates(object? sender, EventArgs e)
    {
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            // The stored record is re-read instead of building a fresh one, so any of its
            // properties this page does not set keep their stored values.
            var t = await repo.GetEmailTemplatesAsync() ?? new EmailTemplates();
            // Subjects and the link are trimmed, while the bodies are saved exactly as typed,
            // keeping their leading and trailing whitespace.
            t.MessageSubject        = MessageSubject.Text?.Trim() ?? "";
            t.MessageBody           = MessageBody.Text ?? "";
            t.AssignmentSubject     = AssignmentSubject.Text?.Trim() ?? "";
            t.AssignmentBody        = AssignmentBody.Text ?? "";
            t.ReminderSubject       = ReminderSubject.Text?.Trim() ?? "";
            t.ReminderBody          = ReminderBody.Text ?? "";
            t.AutoSendAssignmentEmails = AutoSendCheck.IsChecked;
            t.AppDownloadLink       = AppLinkEntry.Text?.Trim() ?? "";
            t.UpdatedAt = DateTimeOffset.UtcNow;
            // Stamps the change with the current UTC time and OnboardingState.MyPersonId.
            t.UpdatedBy = OnboardingState.MyPersonId;
            await repo.SaveEmailTemplatesAsync(t);
            await DisplayAlert("Sablonok", "Mentve. A gyülekezet többi beosztójához is szinkronizálódik.", "OK");
        }
        catch (Exception ex) { await DisplayAlert("Hiba", ex.Message, "OK"); }
    }

    private async Task WithBusyAsync(Func<Task> action)
    {
        Busy.IsVisible = Busy.IsRunning = true;
        // TestButton is not re-enabled in the finally block. RefreshStatus sets it again from
        // _email.IsConfigured, so it turns back on only if a sender is configured.
        GoogleSignInButton.IsEnabled = MicrosoftSignInButton.IsEnabled = TestButton.IsEnabled = false;
        try { await action(); }
        finally
        {
            Busy.IsVisible = Busy.IsRunning = false;
            // This re-enables the sign-in buttons; whether they are visible is decided by the
            // RefreshStatus call that follows.
            GoogleSignInButton.IsEnabled = MicrosoftSignInButton.IsEnabled = true;
            // Runs even when the action throws, so the status and buttons always reflect the
            // account state after a sign-in or test send.
            RefreshStatus();
        }
    }
}
