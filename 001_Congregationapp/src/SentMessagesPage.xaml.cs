/*
 * Shows the current user's sent manual messages as batch cards and their assignment notifications
 * as per-date cards, each with response tallies and one row per recipient. OnAppearing and the
 * scan button both end in LoadAsync, which reads people and notifications from the repository,
 * filters them by creator and kind, groups them, then clears and rebuilds BatchesContainer.
 * RenderAssignments runs after the message cards are added, so the assignment section always sits
 * below them. The scan button first runs AutoNotificationScanner for today's date and then
 * reloads, so notifications it creates show up straight away. Colours follow the app theme read
 * while the views are built, so a theme change shows only after the next reload.
 */
using System.Globalization;
using Congregation.App.Notifications;
using Congregation.App.Onboarding;
using Congregation.App.Storage;
using Congregation.App.Sync;
using Congregation.Core.Entities;

namespace Congregation.App;

public partial class SentMessagesPage : ContentPage
{
    /// <summary>
    /// The same injected services are handed to a new scanner on each scan, and the repository is
    /// fetched again on each load rather than being cached here.
    /// </summary>
    private readonly CongregationRepositoryProvider _repositoryProvider;
    private readonly SyncCoordinator _syncCoordinator;
    private readonly EmailService _email;

    public SentMessagesPage(
        CongregationRepositoryProvider repositoryProvider,
        SyncCoordinator syncCoordinator,
        EmailService email)
    {
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
        _syncCoordinator = syncCoordinator;
        _email = email;
    }

    /// <summary>
    /// The spinner is shown and the button disabled before the first await, and both are restored
    /// in finally, so a second tap cannot start an overlapping scan and a failed scan still leaves
    /// the button usable.
    /// </summary>
    private async void OnScanNow(object? sender, EventArgs e)
    {
        ScanBusy.IsVisible = ScanBusy.IsRunning = true;
        ScanNowButton.IsEnabled = false;
        try
        {
            // The date passed is today's local calendar day. The returned count picks the message:
            // zero gives the "nothing new" text with its retry hint, and any other value is shown
            // as the number of notifications sent.
            var count = await new AutoNotificationScanner(
                    _repositoryProvider, _syncCoordinator, _email)
                .ScanAsync(DateOnly.FromDateTime(DateTime.Today));

            await DisplayAlert(
                "Beosztás-értesítések",
                count == 0
                    ? "Nem volt új beosztás, amiről értesítést kellett volna küldeni. (A most beírt beosztásokról a rendszer küld — ha épp most vettél fel egyet, próbáld újra pár másodperc múlva.)"
                    : $"{count} értesítés kiküldve az érintetteknek.",
                "OK");
            // The list is reloaded only after a successful scan; when the scan throws, the alert
            // is shown and the cards already on screen stay unchanged.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Hiba", ex.Message, "OK");
        }
        finally
        {
            ScanBusy.IsVisible = ScanBusy.IsRunning = false;
            ScanNowButton.IsEnabled = true;
        }
    }
    /// <summary>
    /// The page reloads on every appearance, so returning from another page shows newly sent items.
    /// Because this is async void, the try/catch turns load failures into an alert instead of
    /// letting them escape the event handler.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try { await LoadAsync(); }
        catch (Exception ex) { await DisplayAlert("Hiba", ex.Message, "OK"); }
    }

    private async Task LoadAsync()
    {
        var repo = await _repositoryProvider.GetRepositoryAsync();
        // Every filter below compares CreatedBy against this id, so if it matches no notification,
        // both sections come out empty.
        var me = OnboardingState.MyPersonId;

        var people = await repo.GetAllPeopleAsync();
        // Recipient names are looked up in this map. Duplicate person Ids make ToDictionary throw,
        // and that surfaces through the caller's catch as an error alert.
        var byId = people.ToDictionary(p => p.Id);
        var all = await repo.GetAllNotificationsAsync();

        // Az én kézi üzeneteim (a rendszer- és beosztásértesítések nélkül). A
        // beosztás-értesítések külön ("Beosztás-visszajelzések") szakaszba kerülnek,
        // nem az üzenetek közé.
        var mine = all
            .Where(n => n.CreatedBy == me
                && n.Kind == NotificationKind.Message
                // A "Válasz: …" sorok a *címzettnek* szóló visszakérdezések — azok
                // válaszok valakitől, nem olyan üzenetek, amiket én küldtem. Nem ide
                // valók.
                && !n.Title.StartsWith("Válasz:", StringComparison.Ordinal))
            .ToList();

        // Unlike the message filter, there is no "Válasz:" title exclusion here; every assignment
        // notification the user created is kept.
        var assignments = all
            .Where(n => n.CreatedBy == me
                && n.Kind == NotificationKind.Assignment)
            .ToList();

        // Kötegelés (BatchId-ként). Régi kötegeletlen üzeneteknél magát az
        // értesítést vesszük kulcsnak, hogy az egyes címzettek külön maradjanak.
        var batches = mine
            .GroupBy(n => n.BatchId == Guid.Empty ? n.Id : n.BatchId)
            .Select(g => g.OrderBy(n => byId.TryGetValue(n.RecipientPersonId, out var p)
                    ? p.DisplayName : "",
                StringComparer.CurrentCulture).ToList())
            .OrderByDescending(g => g[0].CreatedAt)
            .ToList();

        // The container is cleared only after all repository reads have finished, so a failed read
        // leaves the previous cards visible.
        BatchesContainer.Children.Clear();

        // The message figure counts batches, not recipients. For example, one message sent to five
        // people adds one to the count, while five assignment notifications add five.
        SummaryLabel.Text =
            $"{batches.Count} üzenet · {assignments.Count} beosztás-értesítés.";

        // The empty-state text covers manual messages only; the assignment section can still be
        // added below it.
        if (batches.Count == 0)
        {
            BatchesContainer.Children.Add(new Label
            {
                Text = "Még nem küldtél kézi üzenetet. Az „Üzenetküldés” oldalon indíthatsz egyet.",
                FontSize = FontScale.Get(13),
                Margin = new Thickness(4, 8),
            });
        }

        // Inside each batch the entries are sorted by recipient name, with unknown ids sorting as
        // an empty name. Batches are ordered newest first by the CreatedAt of that first-sorted
        // entry, and BatchCard also reads its header data from that entry.
        foreach (var batch in batches)
            BatchesContainer.Children.Add(BatchCard(batch, byId));

        // This runs after the message cards so the assignment header and cards are appended below
        // them.
        RenderAssignments(assignments, byId);
    }

    // ── Beosztás-visszajelzések (külön szakasz) ──────────────────────────

    private void RenderAssignments(List<Notification> assignments,
        Dictionary<Guid, Person> byId)
    {
        // With no assignments, not even the section header is added.
        if (assignments.Count == 0)
            return;

        BatchesContainer.Children.Add(new Label
        {
            Text = "Beosztás-visszajelzések",
            FontSize = FontScale.Get(16),
            FontAttributes = FontAttributes.Bold,
            TextColor = Application.Current?.RequestedTheme == AppTheme.Dark
                ? Color.FromArgb("#7FC3DF")
                : Color.FromArgb("#14607F"),
            Margin = new Thickness(0, 10, 0, 0),
        });

        // Groups are ordered by ascending date, so the earliest assignment day comes first, which
        // is the opposite of the newest-first message batches.
        foreach (var group in assignments
                     .GroupBy(n => AssignmentDate(n))
                     .OrderBy(g => g.Key)
                     .ToList())
        {
            var yes = group.Count(n => n.Response == NotificationResponse.Accepted);
            var no = group.Count(n => n.Response == NotificationResponse.Declined);
            // Pending is counted by an empty ResponseChoice, not by Response, so the three figures
            // can add up to less than the group size when a choice is recorded with some other
            // Response value.
            var wait = group.Count(n => string.IsNullOrEmpty(n.ResponseChoice));

            // Each date group gets one card holding a date heading, the tally line and one row per
            // recipient.
            var stack = new VerticalStackLayout { Spacing = 5, Padding = new Thickness(14, 12) };

            stack.Children.Add(new Label
            {
                Text = group.Key.ToString("yyyy. MM. dd."),
                FontSize = FontScale.Get(14),
                FontAttributes = FontAttributes.Bold,
            });

            stack.Children.Add(new Label
            {
                Text = $"✓ {yes} elvállalta    ✗ {no} nemet mondott    ⏳ {wait} függőben",
                FontSize = FontScale.Get(12),
                TextColor = Muted(),
            });

            // A függőben levők elöl, utána a már válaszolók; mindkettő név szerint.
            foreach (var n in group.OrderBy(n => !string.IsNullOrEmpty(n.ResponseChoice))
                         .ThenBy(n => byId.TryGetValue(n.RecipientPersonId, out var p)
                             ? p.DisplayName : "", StringComparer.CurrentCulture))
            {
                // A recipient whose id is missing from the people map is still listed, under a
                // placeholder name.
                var name = byId.TryGetValue(n.RecipientPersonId, out var person)
                    ? person.DisplayName : "(ismeretlen)";
                const string prefix = "Új beosztás: ";
                // The known prefix is cut off with an ordinal match, so a title "Új beosztás: X"
                // shows just "X"; any other title is shown in full.
                var what = n.Title.StartsWith(prefix, StringComparison.Ordinal)
                    ? n.Title.Substring(prefix.Length)
                    : n.Title;
                string answer;
                Color color;
                // Any non-empty ResponseChoice that is not Accepted gets the red ✗, so a choice with a
                // Response other than Yes or No also shows as a refusal.
                if (!string.IsNullOrEmpty(n.ResponseChoice))
                {
                    (answer, color) = n.Response == NotificationResponse.Accepted
                        ? ($"✓ {n.ResponseChoice}", Color.FromArgb("#2E8B57"))
                        : ($"✗ {n.ResponseChoice}", Color.FromArgb("#C0392B"));
                }
                else
                {
                    (answer, color) = ("⏳ függőben", Color.FromArgb("#B0791F"));
                }

                // The name-and-task column gets 1.4 parts of the width against 1 part for the
                // answer, and long text there is tail-truncated to keep each row on one line.
                var row = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) },
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    },
                    Padding = new Thickness(0, 3),
                };
                row.Add(new Label
                {
                    Text = $"{name} — {what}",
                    FontSize = FontScale.Get(13),
                    VerticalOptions = LayoutOptions.Center,
                    LineBreakMode = LineBreakMode.TailTruncation,
                });
                var answerLabel = new Label
                {
                    Text = answer,
                    FontSize = FontScale.Get(13),
                    TextColor = color,
                    VerticalOptions = LayoutOptions.Center,
                };
                // The first label stays in the default column 0; only the answer label has to be
                // moved to column 1.
                Grid.SetColumn(answerLabel, 1);
                row.Add(answerLabel);

                stack.Children.Add(row);
            }

            // Date cards are appended straight into the container inside the loop, unlike
            // BatchCard, which returns its card for the caller to add.
            BatchesContainer.Children.Add(new Border
            {
                Stroke = Color.FromArgb(Application.Current?.RequestedTheme == AppTheme.Dark ? "#2A363C" : "#DCE6EC"),
                StrokeThickness = 1,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
                BackgroundColor = Application.Current?.RequestedTheme == AppTheme.Dark
                    ? Color.FromArgb("#171E22") : Colors.White,
                Padding = 0,
                Content = stack,
            });
        }
    }

    /// <summary>
    /// A beosztás-visszajelzések dátum szerinti csoportosítása. A kulcs a beosztás
    /// dátuma (a Link harmadik, ÉÉÉÉ-HH-NN alakú mezőjéből); ha ez nincs meg,
    /// a létrehozás napja, hogy a régi értesítések Link-je nélkül is jó legyen
    /// a csoportosítás.
    /// </summary>
    private static DateOnly AssignmentDate(Notification n)
    {
        // A null Link becomes an empty string, which splits into a single empty field and so
        // always takes the creation-day fallback below.
        var parts = (n.Link ?? string.Empty).Split('|', ':');
        // Link is split on '|' and ':' and only the third field is read. A value such as
        // "assign|Task|2024-05-12|…" groups under 12 May, while a missing, short or unparsable Link falls back to the local
        // creation day, so old notifications still land in some group.
        return parts.Length >= 3
            && DateOnly.TryParseExact(parts[2], "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d
            : DateOnly.FromDateTime(n.CreatedAt.LocalDateTime);
    }

    // ── Megerősítések (csak a kérő látja) ─────────────────────────────────

    private static View BatchCard(List<Notification> batch,
        Dictionary<Guid, Person> byId)
    {
        // GroupBy never yields an empty group, so batch[0] exists. Only this entry's title, body,
        // send time and deadline are shown; those values are not read from the other entries.
        var first = batch[0];
        // The tallies count only entries that ask for a response, but the rows below list every
        // entry in the batch. For example, in a batch of three where two require a response, the
        // figures add up to at most two while three rows are shown.
        var asked = batch.Any(n => n.RequiresResponse);
        var yes = batch.Count(n => n.RequiresResponse && n.Response == NotificationResponse.Accepted);
        var no = batch.Count(n => n.RequiresResponse && n.Response == NotificationResponse.Declined);
        // As in the assignment section, pending means an empty ResponseChoice rather than a
        // particular Response value.
        var wait = batch.Count(n => n.RequiresResponse && string.IsNullOrEmpty(n.ResponseChoice));

        var stack = new VerticalStackLayout { Spacing = 6, Padding = new Thickness(14, 12) };

        stack.Children.Add(new Label
        {
            Text = first.Title,
            FontSize = FontScale.Get(15),
            FontAttributes = FontAttributes.Bold,
        });

        if (!string.IsNullOrWhiteSpace(first.Body))
            stack.Children.Add(new Label
            {
                Text = first.Body,
                FontSize = FontScale.Get(13),
                TextColor = Muted(),
            });

        // CreatedAt is converted to the device's time zone before formatting, so the time shown
        // depends on where the app runs.
        var sent = first.CreatedAt.ToLocalTime().ToString("yyyy. MM. dd. HH:mm");
        var meta = $"Elküldve: {sent}  ·  {batch.Count} címzett";
        // The property pattern binds the deadline only when it is set; without one, the meta line
        // ends at the recipient count.
        if (first.ResponseDeadline is { } dl)
            meta += $"  ·  határidő: {dl.ToLocalTime():yyyy. MM. dd. HH:mm}";

        stack.Children.Add(new Label
        {
            Text = meta,
            FontSize = FontScale.Get(12),
            TextColor = Muted(),
        });

        // Recipient rows are shown only when at least one entry asks for a response; otherwise a
        // single informational line replaces both the tally and the rows.
        if (asked)
        {
            stack.Children.Add(new Label
            {
                Text = $"✓ {yes} elvállalta    ✗ {no} nemet mondott    ⏳ {wait} függőben",
                FontSize = FontScale.Get(13),
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(0, 2, 0, 0),
            });

            // A függőben levők elöl, utána a már válaszolók; mindkettő név szerint.
            foreach (var n in batch.OrderBy(n => !string.IsNullOrEmpty(n.ResponseChoice))
                         .ThenBy(n => byId.TryGetValue(n.RecipientPersonId, out var p)
                             ? p.DisplayName : "", StringComparer.CurrentCulture))
            {
                var name = byId.TryGetValue(n.RecipientPersonId, out var person)
                    ? person.DisplayName : "(ismeretlen)";
                string answer;
                Color color;
                // This uses the same colouring rule as the assignment rows: any recorded choice
                // that is not Accepted gets the red ✗.
                if (!string.IsNullOrEmpty(n.ResponseChoice))
                {
                    (answer, color) = n.Response == NotificationResponse.Accepted
                        ? ($"✓ {n.ResponseChoice}", Color.FromArgb("#2E8B57"))
                        : ($"✗ {n.ResponseChoice}", Color.FromArgb("#C0392B"));
                }
                else
                {
                    (answer, color) = ("⏳ függőben", Color.FromArgb("#B0791F"));
                }

                // In this layout the answer column is slightly wider than the name column, and
                // names are not truncated, so long names may wrap.
                var row = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                        new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) },
                    },
                    Padding = new Thickness(0, 3),
                };
                row.Add(new Label
                {
                    Text = name,
                    FontSize = FontScale.Get(13),
                    VerticalOptions = LayoutOptions.Center,
                });
                var answerLabel = new Label
                {
                    Text = answer,
                    FontSize = FontScale.Get(13),
                    TextColor = color,
                    VerticalOptions = LayoutOptions.Center,
                };
                Grid.SetColumn(answerLabel, 1);
                row.Add(answerLabel);

                stack.Children.Add(row);
            }
        }
        else
        {
            stack.Children.Add(new Label
            {
                Text = "Tájékoztató üzenet (nem kért választ).",
                FontSize = FontScale.Get(12),
                TextColor = Muted(),
            });
        }

        // The card uses the same theme-dependent border and background as the assignment cards,
        // and LoadAsync adds it to the container.
        return new Border
        {
            Stroke = Color.FromArgb(Application.Current?.RequestedTheme == AppTheme.Dark ? "#2A363C" : "#DCE6EC"),
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            BackgroundColor = Application.Current?.RequestedTheme == AppTheme.Dark
                ? Color.FromArgb("#171E22") : Colors.White,
            Padding = 0,
            Content = stack,
        };
    }

    /// <summary>
    /// The theme is checked on every call, so each label gets the muted colour for the theme in
    /// effect while it is built.
    /// </summary>
    private static Color Muted()
        => Application.Current?.RequestedTheme == AppTheme.Dark
            ? Color.FromArgb("#9AA7AE") : Color.FromArgb("#5B6B73");
}
