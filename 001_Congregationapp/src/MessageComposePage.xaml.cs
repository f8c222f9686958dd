/*
 * Lets a user write a message, pick recipients, and send it as one stored notification per person.
 * It can also email them and send push alerts. On first appearance the page loads message
 * templates from the repository, seeding defaults for administrators first. A dropdown fills the
 * subject and body from a chosen template, and the current text can be saved back as a named
 * template or deleted. Sending fills placeholder tokens per recipient with TokensFor and
 * FillTemplate, saves the notifications, then pushes sync and alerts. Every repository change is
 * followed by a best-effort sync push whose failures are ignored.
 */
using System.Net.Http.Json;
using System.Net.Http.Headers;
using Congregation.App.Storage;
using Congregation.App.Sync;
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.App;

public partial class MessageComposePage : ContentPage
{
    private readonly CongregationRepositoryProvider _repositoryProvider;
    private readonly SyncCoordinator _syncCoordinator;
    private readonly EmailService _email;
    /// <summary>
    /// Recipient person ids chosen in the picker. A set, so a person can't be counted or notified
    /// twice. It is cleared after a successful send.
    /// </summary>
    private readonly HashSet<Guid> _selectedIds = new();
    private bool _loaded;

    // betöltött sablonok + a kiválasztott (a legördülő menüből)
    private List<MessageTemplate> _templates = new();
    /// <summary>
    /// Index into _templates of the template chosen from the dropdown, or -1 when none is chosen.
    /// Only a valid index enables deletion.
    /// </summary>
    private int _selectedTemplateIndex = -1;

    public MessageComposePage(CongregationRepositoryProvider repositoryProvider, SyncCoordinator syncCoordinator, EmailService email)
    {
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
        _syncCoordinator = syncCoordinator;
        _email = email;
        // Builds the hint from MessageTemplate.Placeholders, so the hint lists whatever
        // placeholders that list holds.
        PlaceholderHint.Text = "Behelyettesíthető: " + string.Join("  ", MessageTemplate.Placeholders.Select(p => $"{p.Key} ({p.Label})"));
        UpdateRecipientSummary();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Runs the load only once per page instance, so returning from the recipient picker modal
        // does not reload templates and reset the chosen one.
        if (_loaded)
        {
            return;
        }

        // Set before the awaits so a second OnAppearing during loading does not start another
        // load. The catch below clears it so the next appearance retries after a failure.
        _loaded = true;
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();

            // alapból bent pár alap sablon (csak admin — a központi lista)
            if (Onboarding.OnboardingState.IsAdministrator)
            {
                // A seeding failure is swallowed, so loading the existing templates still goes
                // ahead.
                try { await MessageTemplatePresets.SeedIfNeededAsync(repo, Onboarding.OnboardingState.MyPersonId); } catch { }
            }

            await LoadTemplatesAsync(repo);
        }
        catch (Exception ex) { _loaded = false; await DisplayAlert("Hiba", ex.Message, "OK"); }
    }

    private async void OnPickRecipients(object? sender, EventArgs e)
    {
        // The picker receives the current selection. A null result is treated as a cancel and
        // leaves the selection unchanged.
        var picker = new RecipientPickerPage(_repositoryProvider, _selectedIds);
        await Navigation.PushModalAsync(picker);
        var result = await picker.Result;
        if (result is not null)
        {
            // Replaces the whole selection rather than merging, so people unticked in the picker
            // are dropped.
            _selectedIds.Clear();
            foreach (var id in result)
            {
                _selectedIds.Add(id);
            }
            UpdateRecipientSummary();
        }
    }

    private void UpdateRecipientSummary()
    {
        CountLabel.Text = _selectedIds.Count == 0 ? "Nincs kiválasztva címzett." : $"Kiválasztva: {_selectedIds.Count} személy";
    }

    // ----------------------------------------------------------------------
    // Sablonok — a legördülő menüben
    // ----------------------------------------------------------------------

    private async Task LoadTemplatesAsync(Core.Storage.ICongregationRepository repo)
    {
        var templates = await repo.GetAllMessageTemplatesAsync();
        _templates = templates.ToList();
        // Every reload forgets the chosen template and disables delete, since the old index may no
        // longer point at the same item.
        _selectedTemplateIndex = -1;
        DeleteTemplateButton.IsEnabled = false;
        TemplateButton.Text = "— válassz kész sablont — ▾";
        TemplateListBorder.IsVisible = false;

        TemplateList.Children.Clear();
        for (var i = 0; i < _templates.Count; i++)
        {
            // Copies the loop variable so each row's callback keeps its own index. The shared `i`
            // would be past the end by the time a row is tapped.
            var index = i;
            TemplateList.Children.Add(RecipientPickerPage.MenuRow(_templates[i].Name, () => OnTemplateChosen(index)));
        }
    }

    private void OnToggleTemplates(object? sender, EventArgs e)
    {
        TemplateListBorder.IsVisible = !TemplateListBorder.IsVisible;
    }

    private void OnTemplateChosen(int i)
    {
        // Guards against an index taken from a list that has since been reloaded with fewer items.
        if (i < 0 || i >= _templates.Count)
        {
            return;
        }

        var t = _templates[i];
        _selectedTemplateIndex = i;
        TitleEntry.Text = t.Subject;
        BodyEditor.Text = t.Body;
        TemplateNameEntry.Text = t.Name;
        TemplateButton.Text = t.Name + " ▾";
        DeleteTemplateButton.IsEnabled = true;
        TemplateListBorder.IsVisible = false;
    }

    /// <summary>Az aktuális tárgy+szöveget elmenti sablonnak (név szerint; ha már létezik ilyen nevű, azt frissíti).</summary>
    private async void OnSaveTemplate(object? sender, EventArgs e)
    {
        var name = TemplateNameEntry.Text?.Trim() ?? "";
        if (name.Length == 0)
        {
            await DisplayAlert("Sablon", "Adj nevet a sablonnak (a mentéshez).", "OK");
            return;
        }

        var repo = await _repositoryProvider.GetRepositoryAsync();
        // Names match case-insensitively under the current culture, so typing an existing name in
        // different case updates that template instead of adding a duplicate.
        var existing = _templates.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.CurrentCultureIgnoreCase));
        var now = DateTimeOffset.UtcNow;
        var me = Onboarding.OnboardingState.MyPersonId;

        // An update keeps the existing Id and SortOrder. A new template sorts after the others at
        // 100 plus the count, so with 3 loaded templates it gets 103. The subject is trimmed but
        // the body is kept as typed.
        var template = existing is null
            ? new MessageTemplate
            {
                Id = Guid.NewGuid(),
                Name = name,
                Subject = TitleEntry.Text?.Trim() ?? "",
                Body = BodyEditor.Text ?? "",
                SortOrder = 100 + _templates.Count,
                UpdatedAt = now,
                UpdatedBy = me
            }
            : new MessageTemplate
            {
                Id = existing.Id,
                Name = name,
                Subject = TitleEntry.Text?.Trim() ?? "",
                Body = BodyEditor.Text ?? "",
                SortOrder = existing.SortOrder,
                UpdatedAt = now,
                UpdatedBy = me
            };

        // The template is saved locally first. A failed push below does not undo it; it only
        // leaves the change for a later sync.
        await repo.SaveMessageTemplateAsync(template);
        try { await _syncCoordinator.PushIfConfiguredAsync(); } catch { }
        // Reloading rebuilds the dropdown with the new or renamed entry and clears the current
        // selection.
        await LoadTemplatesAsync(repo);
        await DisplayAlert("Sablon", existing is not null ? "Sablon frissítve." : "Új sablon mentve.", "OK");
    }

    private async void OnDeleteTemplate(object? sender, EventArgs e)
    {
        // Does nothing unless a template was chosen from the dropdown since the last reload.
        if (_selectedTemplateIndex < 0 || _selectedTemplateIndex >= _templates.Count)
        {
            return;
        }

        var t = _templates[_selectedTemplateIndex];
        var ok = await DisplayAlert("Sablon törlése", $"Törlöd a(z) „{t.Name}” sablont? (A gyülekezet többi gépéről is eltűnik.)", "Törlés", "Mégse");
        if (!ok)
        {
            return;
        }

        var repo = await _repositoryProvider.GetRepositoryAsync();
        // Deletion goes through the same save-then-push path as saving, so the removal reaches
        // other devices on sync.
        await repo.DeleteMessageTemplateAsync(t.Id);
        try { await _syncCoordinator.PushIfConfiguredAsync(); } catch { }
        await LoadTemplatesAsync(repo);
    }

    // ----------------------------------------------------------------------
    // Küldés
    // ----------------------------------------------------------------------

    private async void OnSend(object? sender, EventArgs e)
    {
        var title = TitleEntry.Text?.Trim() ?? string.Empty;
        // The body may be empty. Only the subject and at least one recipient are required.
        var body = BodyEditor.Text?.Trim() ?? string.Empty;
        if (title.Length == 0)
        {
            await DisplayAlert("Üzenet", "Adj meg egy tárgyat.", "OK");
            return;
        }

        if (_selectedIds.Count == 0)
        {
            await DisplayAlert("Üzenet", "Válassz legalább egy címzettet.", "OK");
            return;
        }

        // Disabled for the whole send so a second tap can't create a duplicate batch. The finally
        // block re-enables it on every path.
        SendButton.IsEnabled = false;
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var me = Onboarding.OnboardingState.MyPersonId;
            var now = DateTimeOffset.UtcNow;
            var requireResponse = RequireResponseCheck.IsChecked;
            var recipients = _selectedIds.ToList();
            // One batch id is shared by all notifications of this send, tying the per-recipient
            // copies together.
            var batch = Guid.NewGuid();
            // Response options are kept only when a response is required. Blank or whitespace text
            // becomes null.
            string? options = requireResponse ? ResponseOptionsEntry.Text?.Trim() : null;
            if (string.IsNullOrWhiteSpace(options))
            {
                options = null; // üres = a tag oldalán az alapértelmezett gombok
            }

            // Válaszhatáridő: a kiválasztott nap vége, 23:59:59 (helyi idő)
            DateTimeOffset? deadline = requireResponse && DeadlineCheck.IsChecked && DeadlinePicker.Date is DateTime d
                ? new DateTimeOffset(d.Date.AddDays(1).AddSeconds(-1))
                : null;

            // Sablon-változókhoz: gyülekezet neve, feladó neve
            var people = await repo.GetAllPeopleAsync();
            // Lookup used for token values and email addresses. A selected id missing from the
            // people list still gets a notification, but its tokens are empty.
            var byId = people.ToDictionary(p => p.Id);
            var profile = await repo.GetCongregationProfileAsync();
            var congregation = profile?.Name ?? "";
            var code = profile?.Code ?? "";
            // The region comes only from the SQLite repository's sharing config. Any other
            // repository type leaves {regio} empty.
            var region = repo is SqliteCongregationRepository es ? (await es.GetSharingConfigAsync())?.Region ?? "" : "";
            var templates = await repo.GetEmailTemplatesAsync();
            var link = templates?.AppDownloadLink ?? "";
            // An unknown sender id leaves {felado} empty.
            var senderName = byId.TryGetValue(me, out var senderPerson) ? senderPerson.DisplayName : "";

            foreach (var recipientId in recipients)
            {
                // With an empty token map, FillTemplate returns the text unchanged, so
                // placeholders stay in it literally.
                var tokens = byId.TryGetValue(recipientId, out var recipient)
                    ? TokensFor(recipient, congregation, senderName, code, region, link)
                    : new Dictionary<string, string>();
                var personalizedTitle = FillTemplate(title, tokens);
                var personalizedBody = FillTemplate(body, tokens);
                // One notification per recipient, each with its own personalized subject and body.
                // An empty body is stored as null.
                await repo.SaveNotificationAsync(new Notification
                {
                    Id = Guid.NewGuid(),
                    RecipientPersonId = recipientId,
                    Kind = NotificationKind.Message,
                    Title = personalizedTitle,
                    Body = personalizedBody.Length == 0 ? null : personalizedBody,
                    RequiresResponse = requireResponse,
                    ResponseOptions = options,
                    ResponseDeadline = deadline,
                    BatchId = batch,
                    CreatedAt = now,
                    CreatedBy = me,
                    UpdatedAt = now,
                    UpdatedBy = me
                });
            }

            // Sync and alert failures are swallowed. Once the notifications are stored locally,
            // the send counts as done.
            try { await _syncCoordinator.PushIfConfiguredAsync(); } catch { }
            try { await SendAlertPushAsync(repo, recipients); } catch { }

            // E-mail: csak azoknak, akiknél ki van töltve az e-mail cím
            var alsoEmail = EmailAlsoCheck.IsChecked;
            // Email was requested but no sender account is set up on this device. Sending is
            // skipped and only the summary reports it.
            var noSender = alsoEmail && !_email.IsConfigured;
            int emailSent = 0, emailFailed = 0, noAddress = 0;
            if (alsoEmail && !noSender)
            {
                (emailSent, emailFailed, noAddress) = await SendEmailsAsync(recipients, title, body, byId, congregation, senderName, code, region, link);
            }

            var totalR = recipients.Count;

            // The form is reset only after a successful send. On an exception the text and
            // recipients stay so the user can retry.
            TitleEntry.Text = string.Empty;
            BodyEditor.Text = string.Empty;
            RequireResponseCheck.IsChecked = false;
            EmailAlsoCheck.IsChecked = false;
            _selectedIds.Clear();
            UpdateRecipientSummary();

            var summary = $"{totalR} címzettnek elküldve és szinkronizálva.";
            if (noSender)
            {
                summary += "\nE-mail: nincs beállított feladó fiók ezen a gépen (E-mail beállítás → Fiók mentése).";
            }
            else if (alsoEmail)
            {
                // For example, 5 sent, 1 failed and 2 without an address give a line listing all
                // three counts. Zero counts for failures or missing addresses are left out.
                summary += $"\nE-mail: {emailSent} elküldve"
                          + (emailFailed > 0 ? $", {emailFailed} sikertelen" : "")
                          + (noAddress > 0 ? $", {noAddress} címzettnek nincs e-mail címe" : "") + ".";
            }

            await DisplayAlert("Üzenet elküldve", summary, "OK");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Hiba", ex.Message, "OK");
        }
        finally
        {
            SendButton.IsEnabled = true;
        }
    }

    /// <summary>Az e-mailt külön: mindegyiknek a saját címére; a sablon-változókat a tag adataival töltjük ki.</summary>
    private async Task<(int sent, int failed, int noAddress)> SendEmailsAsync(
        List<Guid> recipients, string title, string body,
        Dictionary<Guid, Person> byId, string congregation, string senderName, string code, string region, string link)
    {
        // Each recipient lands in exactly one counter, so the three counts add up to the recipient
        // count.
        int sent = 0, failed = 0, noAddress = 0;
        foreach (var recipientId in recipients)
        {
            // A recipient missing from the lookup is counted the same as one with a blank email.
            if (!byId.TryGetValue(recipientId, out var p) || string.IsNullOrWhiteSpace(p.Email))
            {
                noAddress++;
                continue;
            }

            var tokens = TokensFor(p, congregation, senderName, code, region, link);
            var s = FillTemplate(title, tokens);
            var b = FillTemplate(body, tokens);
            // Each email is sent one after another. One failure is counted and the loop moves on
            // to the next recipient.
            try
            {
                // Uses the same title and body as the notification text and fills tokens from the
                // same TokensFor, so the email matches the stored notification.
                await _email.SendAsync(p.Email.Trim(), s, b);
                sent++;
            }
            catch
            {
                failed++;
            }
        }

        return (sent, failed, noAddress);
    }

    /// <summary>A sablon-változókat a személy és a gyülekezet adataival tölti ki.</summary>
    private static Dictionary<string, string> TokensFor(Person p, string congregation, string senderName, string code, string region, string link) =>
        new()
        {
            ["{nev}"] = p.DisplayName,
            ["{vezeteknev}"] = p.LastName ?? "",
            ["{keresztnev}"] = string.IsNullOrWhiteSpace(p.FirstName) ? p.DisplayName : p.FirstName,
            ["{gyulekezet}"] = congregation,
            ["{felado}"] = senderName,
            ["{gyulekezet_id}"] = code,
            ["{regio}"] = region,
            ["{app_link}"] = link
        };

    /// <summary>A {token}-eket cseréli ki a megadott értékekre.</summary>
    private static string FillTemplate(string template, Dictionary<string, string> tokens)
    {
        // Applies each token with a plain Replace, which is case-sensitive and replaces every
        // occurrence. Braced text that is not a known key stays as typed. For example, with {nev}
        // mapped to a display name D, "Dear {nev}, {x}" becomes "Dear D, {x}".
        var value = template;
        foreach (var (token, replacement) in tokens)
        {
            value = value.Replace(token, replacement);
        }

        return value;
    }

    /// <summary>Felébreszti a mobilokat (push-alert), hogy ne kelljen a következő szinkronizálást várniuk az értesítés eléréséhez.</summary>
    private static async Task SendAlertPushAsync(Core.Storage.ICongregationRepository repo, List<Guid> recipients)
    {
        // Quietly returns when there is no one to alert, the repository is not the SQLite one,
        // sharing is off, or the stored relay URL is not an absolute URI.
        if (recipients.Count == 0 || repo is not SqliteCongregationRepository r)
        {
            return;
        }

        var config = await r.GetSharingConfigAsync();
        if (config is null || !config.SharingEnabled)
        {
            return;
        }

        if (!Uri.TryCreate(Microsoft.Maui.Storage.Preferences.Get("sync-relay-url", string.Empty), UriKind.Absolute, out var relay))
        {
            return;
        }

        using var http = Sync.RelayHttp.Create(relay);
        // The relay receives the congregation id in a header, and SyncCoordinator.ApplyRelayAuth
        // adds authentication to the same client used for sync.
        http.DefaultRequestHeaders.Add("X-Congregation-Id", config.CongregationId.ToString());
        Sync.SyncCoordinator.ApplyRelayAuth(http);
        // The alert carries only recipient ids and a generic text, not the message itself. Devices
        // fetch the actual notification through sync.
        await http.PostAsJsonAsync("push/alert", new
        {
            recipientPersonIds = recipients.Select(id => id.ToString()).ToArray(),
            title = "GatherFlow",
            body = "Új értesítésed érkezett a gyülekezettől."
        });
    }
}
