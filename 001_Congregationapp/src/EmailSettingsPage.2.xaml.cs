using Congregation.Core.Services;
using Congregation.Data;

namespace Congregation.App;

public partial class EmailSettingsPage : ContentPage
{
    public EmailSettingsPage()
    {
        InitializeComponent();
        LoadSmtp();
        LoadTemplates();
        UpdateButtons();
    }

    async void OnGoogleSignIn(object? sender, EventArgs e)
    {
        SetBusy(true, "Megnyílik a böngésző a Google-bejelentkezéshez...");
        var r = await Google.AuthenticateAsync();
        RefreshStatus();
        // An empty message on success leaves the label as RefreshStatus just set it, because
        // SetBusy only overwrites on non-blank text.
        SetBusy(false, r.Ok ? "" : r.Error);
    }

    async void OnGoogleSignOut(object? sender, EventArgs e)
    {
        await Google.SignOutAsync();
        RefreshStatus();
    }

    async void OnMicrosoftSignIn(object? sender, EventArgs e)
    {
        SetBusy(true, "Megnyílik a böngésző a Microsoft-bejelentkezéshez...");
        var email = EmailEntry.Text;   // prefill the sending address (like Google)
        var r = await Microsoft.AuthenticateAsync(loginHint: email);
        RefreshStatus();
        SetBusy(false, r.Ok ? "" : r.Error);
    }

    async void OnMicrosoftSignOut(object? sender, EventArgs e)
    {
        await Microsoft.SignOutAsync();
        RefreshStatus();
    }

    void RefreshStatus()
    {
        GoogleCard.IsVisible = AppSettings.IsDesktop;
        var googleAuthed = Google.IsAuthenticated;
        var msAuthed = Microsoft.IsAuthenticated;
        // Sign-in stays disabled and dimmed until the build has the Google client ID and secret;
        // an empty value in either keeps it off.
        var googleClientReady = Google.ClientId.Length > 0 && Google.ClientSecret.Length > 0;
        var msClientReady = Microsoft.ClientId.Length > 0 && Microsoft.TenantId.Length > 0;

        var bits = new List<string>();
        if (googleAuthed) bits.Add("✅ Google fiók: " + Google.Email);
        if (msAuthed) bits.Add("✅ Microsoft fiók: " + Microsoft.Email);
        StatusLabel.Text = bits.Count > 0 ? string.Join("  |  ", bits) : "⬜ Nincs e-mail fiók beállítva ezen a gépen.";

        GoogleSignInButton.IsEnabled = googleClientReady;
        GoogleSignInButton.Opacity = googleClientReady ? 1.0 : 0.5;
        MicrosoftSignInButton.IsEnabled = msClientReady;
        MicrosoftSignInButton.Opacity = msClientReady ? 1.0 : 0.5;
        GoogleSignOutButton.IsVisible = googleAuthed;
        MicrosoftSignOutButton.IsVisible = msAuthed;

        // The configuration notes are appended after the account line, so they show even when an
        // account is already signed in.
        if (!googleClientReady)
            StatusLabel.Text += "\n(A Google-belépés nincs bekonfigurálva ehhez a builderhez — lásd a Beállítások → Google-bejelentkezés blokkot.)";
        if (!msClientReady)
            StatusLabel.Text += "\n(A Microsoft-belépés nincs bekonfigurálva ehhez a buildhez — lásd a Beállítások → Microsoft-bejelentkezés blokkot.)";
    }

    void SetBusy(bool busy, string message)
    {
        Busy.IsRunning = busy;
        Busy.IsVisible = busy;
        // Passing "" stops the spinner without replacing the status text.
        if (!string.IsNullOrWhiteSpace(message))
        {
            StatusLabel.Text = message;
        }
    }

    void LoadSmtp()
    {
        HostEntry.Text = AppSettings.SmtpHost;
        PortEntry.Text = AppSettings.SmtpPort.ToString();
        EmailEntry.Text = AppSettings.FromEmail;
        PasswordEntry.Text = AppSettings.FromPassword;
        DisplayNameEntry.Text = AppSettings.FromDisplayName;
        SmtpSignOutButton.IsVisible = AppSettings.HasFromAccount;
    }

    async void OnEmailUnfocused(object? sender, FocusEventArgs e)
    {
        var email = (EmailEntry.Text ?? "").Trim().ToLowerInvariant();

        // Known free-mail domains fill the host and port and return before the Outlook check;
        // other addresses keep whatever host and port were typed.
        if (email.EndsWith("@gmail.com"))
        {
            HostEntry.Text = "smtp.gmail.com";
            PortEntry.Text = "587";
            return;
        }

        if (email.EndsWith("@yahoo.com"))
        {
            HostEntry.Text = "smtp.mail.yahoo.com";
            PortEntry.Text = "587";
            return;
        }

        if (email.EndsWith("@icloud.com"))
        {
            HostEntry.Text = "smtp.mail.me.com";
            PortEntry.Text = "587";
            return;
        }

        if (!email.Contains("@", StringComparison.Ordinal))
        {
            return;
        }

        var domain = email.Split('@')[^1];

        if (domain is "outlook.com" or "hotmail.com" or "live.com")
        {
            await DisplayAlertAsync("Outlook / Hotmail / Live", "A Microsoft csak OAuth-on keresztül engedi az SMTP-t. Próbáld a felső Google gombból.", "OK");
        }
    }

    void OnSaveAccount(object? sender, EventArgs e)
    {
        AppSettings.SmtpHost = HostEntry.Text?.Trim() ?? "";
        // A blank or non-numeric port falls back to 587, the same value the sign-out step writes.
        AppSettings.SmtpPort = int.TryParse(PortEntry.Text?.Trim(), out var port) ? port : 587;
        AppSettings.FromEmail = EmailEntry.Text?.Trim() ?? "";
        // The password is stored untrimmed, because leading or trailing spaces may be part of it.
        AppSettings.FromPassword = PasswordEntry.Text ?? "";
        AppSettings.FromDisplayName = DisplayNameEntry.Text?.Trim() ?? "";
        SmtpSignOutButton.IsVisible = AppSettings.HasFromAccount;
        DisplayAlertAsync("Fiók mentve", "Az e-mail fiók mentve a szinkronba.", "OK");
    }

    /// <summary>
    /// Clears only the SMTP settings; Google and Microsoft sign-ins are left as they are.
    /// </summary>
    void OnSmtpSignOut(object? sender, EventArgs e)
    {
        AppSettings.SmtpHost = "";
        AppSettings.SmtpPort = 587;
        AppSettings.FromEmail = "";
        AppSettings.FromPassword = "";
        AppSettings.FromDisplayName = "";
        HostEntry.Text = "";
        // The port field is cleared even though the stored port is reset to 587, so UpdateButtons
        // would disable saving until a port is typed.
        PortEntry.Text = "";
        EmailEntry.Text = "";
        PasswordEntry.Text = "";
        DisplayNameEntry.Text = "";
        SmtpSignOutButton.IsVisible = false;
        DisplayAlertAsync("Fiók törölve", "Az e-mail fiók törölve erről a gépről.", "OK");
    }

    // Email templates (desktop only): the message + the two event templates,
    // synced to every device.
    void LoadTemplates()
    {
        PlaceholderHint.IsVisible = AppSettings.IsDesktop;
        // On non-desktop targets the template fields are never filled, so saving from there would
        // store empty templates.
        if (!AppSettings.IsDesktop) return;

        AutoSendCheck.IsChecked = AppSettings.AutoSendEnabled;

        MessageSubject.Text = AppSettings.MessageTemplate.Subject;
        MessageBody.Text = AppSettings.MessageTemplate.Body;
        AssignmentSubject.Text = AppSettings.AssignmentTemplate.Subject;
        AssignmentBody.Text = AppSettings.AssignmentTemplate.Body;
        ReminderSubject.Text = AppSettings.ReminderTemplate.Subject;
        ReminderBody.Text = AppSettings.ReminderTemplate.Body;
        AppLinkEntry.Text = AppSettings.AppLink;
    }

    void OnSaveTemplates(object? sender, EventArgs e)
    {
        AppSettings.AutoSendEnabled = AutoSendCheck.IsChecked;

        // Subjects are trimmed but bodies are kept as typed, so their line breaks and indentation
        // survive.
        AppSettings.MessageTemplate = new EmailTemplate(MessageSubject.Text?.Trim() ?? "", MessageBody.Text ?? "");
        AppSettings.AssignmentTemplate = new EmailTemplate(AssignmentSubject.Text?.Trim() ?? "", AssignmentBody.Text ?? "");
        AppSettings.ReminderTemplate = new EmailTemplate(ReminderSubject.Text?.Trim() ?? "", ReminderBody.Text ?? "");
        AppSettings.AppLink = AppLinkEntry.Text?.Trim() ?? "";

        DisplayAlertAsync("Sablonok mentve", "Minden sablon elmentve és a szinkron-csomagba belekerül.", "OK");
    }

    void UpdateButtons()
    {
        // The save button needs a host and a port that parses as an integer; this runs only once,
        // at construction, after LoadSmtp has filled the fields.
        SaveAccountButton.IsEnabled = !string.IsNullOrWhiteSpace(HostEntry.Text)
            && int.TryParse(PortEntry.Text, out _);
    }
}
