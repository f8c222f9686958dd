/*
 * Builds the main navigation shell as a two-level flyout: an icon rail of sections and a submenu
 * listing the selected section's links. Both are filtered by the current user's menu access once
 * it loads asynchronously. Pages are made read-only at View level by disabling input controls and
 * elements tagged "Edit", and the shell tells the presence service the current page and whether an
 * input has focus. Each navigation re-runs the same chain: presence label, focus watching,
 * read-only, selection, rail and submenu rebuild, accent colour, print button and one-time
 * notices. A sync pull reloads the visible page.
 */
using System.Collections.ObjectModel;
using Congregation.App.Onboarding;
using Congregation.App.Permissions;
using Congregation.App.Sync;
using Congregation.Core.Entities;
using Congregation.Core.Permissions;
using Congregation.Core.Sync;
using Microsoft.Extensions.DependencyInjection;

namespace Congregation.App
{
    public partial class AppShell : Shell
    {
        /// <summary>
        /// Optional services taken from the platform service provider in the constructor; each
        /// stays null if it is not registered, and every use checks for null first.
        /// </summary>
        private readonly PresenceService? _presence;
        private readonly SyncCoordinator? _sync;
        private readonly MenuAccessService? _accessService;
        private readonly SharingOnboardingService? _sharingOnboarding;
        /// <summary>
        /// Null until ApplyAccessAsync succeeds; while null, no menu is hidden and no page is
        /// read-only.
        /// </summary>
        private MenuAccess? _access;
        /// <summary>
        /// Result of RecomputeReadOnly for the current route; ApplyReadOnly and the deferred check
        /// for added controls read it.
        /// </summary>
        private bool _currentReadOnly;
        /// <summary>
        /// One-time flags: each notice is offered at most once per shell instance.
        /// </summary>
        private bool _noAccessNotified;
        private bool _missingKeyNotified;
        /// <summary>
        /// Inputs that have focus handlers attached; being a set, it stops HookInput from
        /// subscribing the same control twice.
        /// </summary>
        private readonly HashSet<VisualElement> _watchedInputs = new HashSet<VisualElement>();
        /// <summary>
        /// Only controls that this class itself switched off, so re-enabling them never turns on a
        /// control the page had disabled on its own.
        /// </summary>
        private readonly HashSet<VisualElement> _readOnlyDisabled = new HashSet<VisualElement>();
        /// <summary>
        /// Number of watched inputs currently focused; editing is reported while it is above zero.
        /// </summary>
        private int _focusedInputs;
        /// <summary>
        /// Page whose Loaded and DescendantAdded events are subscribed, kept so they can be
        /// unsubscribed on the next navigation.
        /// </summary>
        private Page? _watchedPage;
        private string _warnedForPage = string.Empty;
        private readonly HashSet<Guid> _warnedEditors = new HashSet<Guid>();
        private bool _alertShowing;
        private IReadOnlyList<PresentPerson> _others = Array.Empty<PresentPerson>();

        // ===== Rail + almenü =====
        // 74px fix ikonsáv + a kijelölt szakasz almenüje.
        private const double RailWidth = 74;

        /// <summary>
        /// Full section list, built once; visibility is applied on the fly through CanSee rather
        /// than by removing sections.
        /// </summary>
        private List<FlyoutSection> _sections = new List<FlyoutSection>();
        /// <summary>
        /// May be null when no section has a visible link.
        /// </summary>
        private FlyoutSection? _selectedSection;
        /// <summary>
        /// Bound once to RailList and SubmenuList; they are cleared and refilled, never replaced,
        /// so the bindings keep working.
        /// </summary>
        private readonly ObservableCollection<RailIcon> _railIcons = new ObservableCollection<RailIcon>();
        private readonly ObservableCollection<FlyoutRow> _submenuRows = new ObservableCollection<FlyoutRow>();
        private readonly Dictionary<ContentPage, Overlay> _overlays = new Dictionary<ContentPage, Overlay>();

        public AppShell()
        {
            InitializeComponent();
            // Sets the width before any rows exist; RebuildSubmenu sets it again later.
            UpdateFlyoutWidth();

            _sections = BuildFlyoutSections();
            RailList.ItemsSource = _railIcons;
            SubmenuList.ItemsSource = _submenuRows;
            // Selection must be fixed before the rail and submenu are built, because both read
            // _selectedSection; _access is still null here, so every section counts as visible.
            SyncSelectionToCurrent();
            RebuildRail();
            RebuildSubmenu();
            UpdateShellAccent();

            // If there is no current platform application, sp is null and all services remain
            // null.
            var sp = IPlatformApplication.Current?.Services;
            _presence = sp?.GetService<PresenceService>();
            _accessService = sp?.GetService<MenuAccessService>();
            _sharingOnboarding = sp?.GetService<SharingOnboardingService>();
            _sync = sp?.GetService<SyncCoordinator>();
            if (_presence != null) _presence.Changed += OnPresenceChanged;
            if (_sync != null) _sync.Pulled += OnSyncPulled;
            // From here on, every navigation runs the full refresh chain in OnShellNavigated.
            Navigated += OnShellNavigated;
            RefreshFlyoutIdentity();
            // Fire-and-forget: ApplyAccessAsync catches its own failures and only falls back to
            // refreshing the identity labels.
            _ = ApplyAccessAsync();
        }

        /// <summary>
        /// Betölti az aktuális felhasználó jogosultságait, majd a menü láthatóságát,
        /// a csak olvasást és a kiválasztott szakaszt ehhez igazítja.
        /// </summary>
        public async Task ApplyAccessAsync()
        {
            // Without an access service the menus stay unfiltered; only the user name and code
            // labels are refreshed.
            if (_accessService == null)
            {
                Dispatcher.Dispatch(() => RefreshFlyoutIdentity());
                return;
            }
            try
            {
                // ConfigureAwait(false) lets the continuation leave the UI thread, which is why
                // every UI update below goes through Dispatcher.Dispatch.
                var access = await _accessService.LoadCurrentAsync().ConfigureAwait(false);
                Dispatcher.Dispatch(() =>
                {
                    // Order matters: _access first, then visibility and selection (which may move
                    // to the first visible section), then rail and submenu, then read-only is
                    // recomputed before it is applied to the current page.
                    _access = access;
                    ApplyMenuVisibility();
                    SyncSelectionToCurrent();
                    RebuildRail();
                    RebuildSubmenu();
                    RecomputeReadOnly();
                    ApplyReadOnly(CurrentPage);
                    RefreshPresenceUi();
                    MaybeNotifyNoAccess();
                    RefreshFlyoutIdentity();
                });
            }
            catch
            {
                // On failure _access keeps its previous value, so an earlier filter, or no filter
                // at all, stays in effect.
                Dispatcher.Dispatch(() => RefreshFlyoutIdentity());
            }
        }

        private void MaybeNotifyNoAccess()
        {
            // Fires only when access is known and no controlled menu is visible.
            if (_access == null || _access.AnyControlledVisible() || _noAccessNotified) return;
            if (!IsLoaded) return;   // nincs még oldal: betöltéskor OnShellNavigated újrahív
            // The flag is set before the alert is awaited, so a navigation during the alert cannot
            // queue a second one.
            _noAccessNotified = true;
            _ = OfferNoAccessExitAsync();
        }

        private async Task OfferNoAccessExitAsync()
        {
            // DisplayAlert returns true for the accept button, "Másik felhasználó", which leads to
            // App.OpenPendingAccess; "Értem" just closes the alert.
            if (await DisplayAlert(
                "Nincs még jogosultságod",
                "Csatlakoztál a gyülekezethez, de az adminisztrátor még nem adott hozzáférést egyetlen menühöz sem.\n\nKérd meg az adminisztrátort, hogy a „Felhasználók (jogosultságok)” oldalon adjon neked jogosultságot. Amint megadta, a menük automatikusan megjelennek (újraindítás vagy szinkronizálás után).\n\nHa törölték a személyed, vagy másik névvel kell belépned, válaszd a másik felhasználót.",
                "Másik felhasználó", "Értem"))
            {
                App.OpenPendingAccess();
            }
        }

        /// <summary>A megosztás be van kapcsolva, de ezen a gépen hiányzik a titkosító kulcs (pl. a DB megosztott
        /// mappáról/másik gépről jött): bejelentkezni lehet ugyan, de az adatok NEM mennek ki → erről szólunk.</summary>
        private async Task MaybeNotifyMissingKeyAsync()
        {
            // IsLoaded is checked so the alert is not attempted before the shell is shown;
            // OnShellNavigated calls this again on every navigation.
            if (_missingKeyNotified || _sharingOnboarding == null || !IsLoaded) return;
            try
            {
                var st = await _sharingOnboarding.GetStatusAsync().ConfigureAwait(false);
                if (!st.Enabled) return;                                  // a megosztás nincs bekapcsolva → nem érint minket
                if (await _sharingOnboarding.HasEncryptionKeyAsync().ConfigureAwait(false)) return; // a kulcs rendben van
            }
            catch { return; }
            // The flag is set only once sharing is confirmed enabled and the key confirmed
            // missing.
            _missingKeyNotified = true;
            // The earlier awaits used ConfigureAwait(false), so the alert is explicitly moved back
            // to the main thread.
            await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(async () =>
            {
                if (await DisplayAlert("A szinkron nem fut",
                    "A megosztás be van kapcsolva, de ezen a gépen hiányzik a titkosító kulcs.\n\n" +
                    "Nyisd meg: bal oldalt a 🔧 Beállítások ikont (görgess le a kék sávon), majd „Gyülekezeti megosztás”, és add meg újra a jelszót. Ne kapcsold ki a megosztást.",
                    "Megnyitás", "Később"))
                {
                    // Navigation failures are swallowed; the alert has already been shown and will
                    // not repeat.
                    try { await GoToAsync("//Sharing"); } catch { }
                }
            });
        }

        private void RefreshFlyoutIdentity()
        {
            // A belépett felhasználó keresztneve, ennek hiányában az e-mail címe.
            var name = OnboardingState.FirstName;
            if (string.IsNullOrWhiteSpace(name)) name = OnboardingState.Email;
            // Example: a FirstName of "  Anna " shows "Anna"; a blank first name and e-mail show
            // "—".
            FlyoutUserNameLabel.Text = string.IsNullOrWhiteSpace(name) ? "—" : name.Trim();

            // The congregation code is loaded separately and sets its label when it arrives.
            _ = RefreshCongregationCodeAsync();
        }

        private async Task RefreshCongregationCodeAsync()
        {
            // "—" stays when the service is missing, the lookup throws, or it returns blank text.
            string code = "—";
            try
            {
                var local = _sharingOnboarding == null ? null : await _sharingOnboarding.GetLocalCongregationCodeAsync().ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(local)) code = local.Trim();
            }
            catch { }
            Dispatcher.Dispatch(() => FlyoutCongregationCodeLabel.Text = code);
        }

        /// <summary>
        /// async void because it is a UI event handler; confirming hands control to
        /// App.OpenWelcome.
        /// </summary>
        private async void OnSignOutClicked(object sender, EventArgs e)
        {
            if (await DisplayAlert("Kilépés", "Kilépsz ezen a gépen? A gyülekezet adatai megmaradnak; másik e-maillel tudsz belépni.", "Kilépés", "Mégse"))
            {
                App.OpenWelcome();
            }
        }

        // ===== Jogosultság-szűrés =====

        /// <summary>Nincs hozzáférési adat → a menük láthatósága érintetlen marad.</summary>
        private void ApplyMenuVisibility()
        {
            // Walks every ShellItem → ShellSection → ShellContent and sets flyout visibility per
            // content by its Route; a null Route is treated as the empty string.
            if (_access == null) return;
            foreach (ShellItem group in Items)
            {
                foreach (ShellSection section in group.Items)
                {
                    foreach (ShellContent content in section.Items)
                    {
                        string route = content.Route ?? string.Empty;
                        bool visible = IsRouteVisible(route);
                        Shell.SetFlyoutItemIsVisible(content, visible);
                    }
                }
            }
        }

        private string CurrentRoute()
        {
            // Only the first path segment is used, so nested pages map to the menu key of their
            // top-level route.
            string? location = CurrentState?.Location?.OriginalString;
            if (string.IsNullOrEmpty(location)) return string.Empty;
            // "//Sharing/IcsFeeds" -> "Sharing" ; "Profile" -> "Profile"
            var parts = location!.Split('/', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 0 ? string.Empty : parts[0];
        }

        /// <summary>Csak olvasás, ha a vezérelt menü „Láthat” szinten van; a Feladatok oldal kivétel, ha van feladat-szerkesztési jog.</summary>
        private void RecomputeReadOnly()
        {
            // Example: on "Feladatok" at View level, a user with any duty edit right still gets
            // editable controls; a route that MenuCatalog does not control is never read-only.
            string route = CurrentRoute();
            _currentReadOnly = _access != null
                && MenuCatalog.IsControlled(route)
                && _access.LevelFor(route) == MenuAccessLevel.View
                && !(route == "Feladatok" && _access.HasAnyDutyEdit());
        }

        /// <summary>
        /// Runs on every navigation and access load; the previous page's disabled controls are
        /// restored before the new page is judged.
        /// </summary>
        private void ApplyReadOnly(Page? page)
        {
            // Mindig visszaadjuk az előző oldal csak-olvasás-tiltásait.
            foreach (var v in _readOnlyDisabled) v.IsEnabled = true;
            _readOnlyDisabled.Clear();

            // On a non-read-only or missing page the work ends after re-enabling.
            if (page == null || !_currentReadOnly) return;
            foreach (var v in Descendants(page)) DisableForReadOnly(v);
        }

        private void DisableForReadOnly(VisualElement v)
        {
            // Only controls that were enabled are recorded, so ApplyReadOnly later restores
            // exactly what it changed.
            if (IsReadOnlyTarget(v) && v.IsEnabled) { v.IsEnabled = false; _readOnlyDisabled.Add(v); }
        }

        // Besides the inputs, a button (or a layout of them) that changes data carries ClassId "Edit".
        private static bool IsReadOnlyTarget(VisualElement v) =>
            v is Entry || v is Editor || v is SearchBar || v is Picker || v is DatePicker || v is TimePicker
            || v is Stepper || v is Slider || v is Switch || v is CheckBox || v is RadioButton
            || v.ClassId == nameof(MenuAccessLevel.Edit);

        // ===== Navigáció =====

        private void OnShellNavigated(object? sender, ShellNavigatedEventArgs e)
        {
            // Presence receives the page title, falling back to the shell item title.
            _presence?.SetCurrentPage(CurrentPageLabel());
            // Focus watching is moved to the new page before read-only is applied to it.
            AttachFocusWatch(CurrentPage);
            // Read-only is recomputed before it is applied, since it depends on the new route.
            RecomputeReadOnly();
            ApplyReadOnly(CurrentPage);
            RefreshPresenceUi();
            // Selection follows the route just reached, then rail and submenu are rebuilt from it.
            SyncSelectionToCurrent();
            RebuildRail();
            RebuildSubmenu();
            UpdateShellAccent();
            EnsurePrinterButton();
            // Covers the case where access loaded before the shell was loaded and the notice was
            // skipped then.
            MaybeNotifyNoAccess();
            _ = MaybeNotifyMissingKeyAsync();
        }

        /// <summary>A Programterv szakaszban a teljes shell tartalom sávja is a sötétebb tervezői színekre vált (a tile/fejléc önmagától jönne — a rail
        /// és az alcím függetlenül a MainPage-tól, itt kap meg egy plusz jelzést).</summary>
        private void UpdateShellAccent()
        {
            var r = Application.Current?.Resources;
            if (r == null) return;
            // The colour depends on the selected section, not on the route, so tapping the
            // Programterv rail icon recolours the shell before any navigation.
            var programterv = _selectedSection?.Title == "Programterv";
            BackgroundColor = programterv ? (Color)r["SchedulerAccent"] : (Color)r["Primary"];
        }

        /// <summary>Nyomtatás-gomb minden vezérelt oldalon (a Print oldalt kivéve). A gomb átadja az aktuális útvonalat,
        /// hogy a Print oldal tudja, honnan nyitották meg.</summary>
        private void EnsurePrinterButton()
        {
            // Only a ContentPage has toolbar items to manage; other pages are skipped.
            if (CurrentPage is not ContentPage cp) return;
            var route = CurrentRoute();
            bool wanted = MenuCatalog.IsControlled(route) && route != "Print";
            // The AutomationId marks the shortcut, so repeated navigations to the same page do not
            // add duplicates.
            var existing = cp.ToolbarItems.FirstOrDefault(t => t.AutomationId == "PrintShortcut");
            if (!wanted)
            {
                if (existing != null) cp.ToolbarItems.Remove(existing);
                return;
            }
            if (existing != null) return;
            var btn = new ToolbarItem { Text = "🖨 Nyomtatás", AutomationId = "PrintShortcut", Order = ToolbarItemOrder.Primary, Priority = 0 };
            // The route is captured when the button is created; it stays on that page instance and
            // reports the same route each time.
            btn.Clicked += async (_, _) =>
            {
                // Static hand-off: the Print page reads the source route after navigation.
                PrintPage.PendingSourceRoute = route;
                try { await GoToAsync("//Print"); } catch { }
            };
            cp.ToolbarItems.Add(btn);
        }

        // ===== Rail + almenü =====

        internal static List<FlyoutSection> BuildFlyoutSections()
        {
            // Final order: Én, Beállítások, each MenuCatalog section in catalog order, Mobil app
            // placed before Nyomtatás, and Súgó last.
            var list = new List<FlyoutSection>();
            list.Add(new FlyoutSection("Én", SectionIcons["Én"],
                new List<FlyoutLink> { new FlyoutLink("Profile", "Én") }));
            list.Add(new FlyoutSection("Beállítások", SectionIcons["Beállítások"],
                new List<FlyoutLink> {
                    new FlyoutLink("Appearance", "Megjelenés (betűméret)"),
                    new FlyoutLink("Sharing", "Gyülekezeti megosztás"),
                    new FlyoutLink("DataMigration", "Adatok átvitele"),
                    new FlyoutLink("ImportExport", "Import / Export (NWS)"),
                    new FlyoutLink("Users", "Felhasználók (jogosultságok)"),
                }));

            foreach (var section in MenuCatalog.Sections)
            {
                var links = MenuCatalog.Controlled
                    .Where(e => e.Section == section)
                    .Select(e => new FlyoutLink(e.Key, e.Title))
                    .ToList();
                // A Programterv szakasz a publikálási beállítások oldalával egészül ki.
                if (section == "Programterv")
                    links.Add(new FlyoutLink("ProgramtervSettings", "Publikálási beállítások"));
                // A section without an icon entry falls back to "•".
                list.Add(new FlyoutSection(section, SectionIcons.GetValueOrDefault(section, "•"), links));
            }

            // The last argument is the LandingRoute that OnRailIconTapped opens when this section
            // is chosen.
            var mobileAppSection = new FlyoutSection("Mobil app", SectionIcons["Mobil app"],
                new List<FlyoutLink> {
                    new FlyoutLink("MobileAppDevices", "📱 GatherFlow – Eszközök"),
                    new FlyoutLink("MessageCompose", "📨 Üzenetküldés"),
                    new FlyoutLink("SentMessages", "📤 Elküldött üzenetek"),
                    new FlyoutLink("EmailSettings", "✉️ E-mail beállítás"),
                    new FlyoutLink("MobileApp", "NW Publisher app"),
                    new FlyoutLink("MobileAppUsers", "App felhasználók"),
                    new FlyoutLink("MobileAppSettings", "NWP alkalmazásbeállítások"),
                }, "MobileAppDevices");
            // A Mobil app a Nyomtatás elé kerül, ha van ilyen szakasz; különben a végére.
            int printIndex = list.FindIndex(s => s.Title == "Nyomtatás");
            // The lookup runs after the catalog sections are added, so it only finds a Nyomtatás
            // section that comes from the catalog.
            if (printIndex >= 0) list.Insert(printIndex, mobileAppSection);
            else list.Add(mobileAppSection);

            // Súgó: utolsó szakasz.
            list.Add(new FlyoutSection("Súgó", SectionIcons["Súgó"],
                new List<FlyoutLink> { new FlyoutLink("Help", "Súgó") }));
            return list;
        }

        private bool CanSee(string route)
        {
            // Nincs hozzáférési adat → minden látszik.
            return _access == null || IsRouteVisible(route);
        }

        private bool IsRouteVisible(string route)
        {
            if (_access == null) return true;
            // This route is not in the catalog, so it is shown to admins or to users who can edit
            // CongregationInfo.
            if (route == "ProgramtervSettings")
                return _access.IsAdmin || _access.CanEdit("CongregationInfo");
            // While previewing, Users stays visible even without a View right, so the preview can
            // be left.
            return _access.CanView(route) || (MenuAccessService.IsPreviewing && route == "Users");
        }

        /// <summary>
        /// A section counts as visible when at least one of its links is visible; this is
        /// re-evaluated on every enumeration.
        /// </summary>
        private IEnumerable<FlyoutSection> VisibleSections =>
            _sections.Where(s => s.Links.Any(l => CanSee(l.Route)));

        private void SyncSelectionToCurrent()
        {
            // Az aktuális útvonalat tartalmazó szakasz lesz a kijelölt; ha a kijelölt
            // szakasz nem látható, az első látható szakasz.
            var current = CurrentRoute();
            // Example: on "Sharing" the Beállítások section is selected; on a route found in no
            // section the previous selection is kept if it is still visible.
            var containing = _sections.FirstOrDefault(s => s.Links.Any(l => l.Route == current && CanSee(l.Route)));
            if (containing != null) _selectedSection = containing;
            if (_selectedSection == null || !VisibleSections.Contains(_selectedSection))
                _selectedSection = VisibleSections.FirstOrDefault();
        }

        private void RebuildRail()
        {
            // Clear-and-refill keeps the bound collection instance, so each rebuild also refreshes
            // IsSelected.
            _railIcons.Clear();
            foreach (var section in VisibleSections)
                _railIcons.Add(new RailIcon { Section = section, IsSelected = section == _selectedSection });
            // A CollectionView magassága a sorok számából kézzel számolva.
            RailList.HeightRequest = Math.Max(1, _railIcons.Count) * 64;
        }

        private void RebuildSubmenu()
        {
            // The submenu row matching the first route segment is marked current.
            var current = CurrentRoute();
            _submenuRows.Clear();
            if (_selectedSection != null)
            {
                foreach (var link in _selectedSection.Links.Where(l => CanSee(l.Route)))
                {
                    _submenuRows.Add(new FlyoutRow
                    {
                        Title = link.Title,
                        Route = link.Route,
                        IsCurrent = link.Route == current,
                    });
                }
            }
            // Width is recomputed after every rebuild.
            UpdateFlyoutWidth();
        }

        private async void OnRailIconTapped(object sender, TappedEventArgs e)
        {
            if (sender is not VisualElement tapped || tapped.BindingContext is not RailIcon rail) return;
            // Tapping the active section only rebuilds the UI; navigation is skipped below.
            bool repeat = _selectedSection == rail.Section;
            _selectedSection = rail.Section;
            RebuildRail();
            RebuildSubmenu();
            UpdateShellAccent();
            if (repeat) return;   // az aktív szakasz újraérintése nem navigál újra
            // Szakaszváltáskor azonnal megnyílik a szakasz nyitó menüpontja
            // (LandingRoute), vagy az egyetlen látható menüpont. Több menüpontot
            // kínáló szakaszon az almenüből lehet választani.
            var visible = rail.Section.Links.Where(l => CanSee(l.Route)).ToList();
            bool hasLanding = rail.Section.LandingRoute != null
                              && visible.Any(l => l.Route == rail.Section.LandingRoute);
            string? target = hasLanding ? rail.Section.LandingRoute
                             : visible.Count == 1 ? visible[0].Route : null;
            // Navigating to the route already shown is skipped.
            if (target == null || target == CurrentRoute()) return;
            // The "//" prefix makes an absolute shell route; navigation errors are swallowed.
            try { await GoToAsync("//" + target); } catch { }
        }

        /// <summary>
        /// Example: FontScale.Scale 1.2 gives 258 × 1.2 = 309.6, rounded to 310; a scale of 0.2
        /// gives 52, raised to 74.
        /// </summary>
        private void UpdateFlyoutWidth()
        {
            // A menü szélessége a betűmérettel arányosan nő, de legalább a rail szélessége.
            base.FlyoutWidth = Math.Max(RailWidth, Math.Round(258 * FontScale.Scale));
        }

        private async void OnFlyoutLinkTapped(object? sender, TappedEventArgs e)
        {
            if (sender is not VisualElement element || element.BindingContext is not FlyoutRow row) return;
            string route = row.Route;
            // A row without a route does nothing.
            if (route == null) return;
            try { await GoToAsync("//" + route); } catch { }
        }

        /// <summary>
        /// Hover colours come from the bound row: RowBg when bound or when the pointer leaves,
        /// HoverBg while the pointer is over it.
        /// </summary>
        private void OnFlyoutRowBindingChanged(object? sender, EventArgs e)
        {
            if (sender is VisualElement v && v.BindingContext is IFlyoutHoverable row) v.BackgroundColor = row.RowBg;
        }

        private void OnFlyoutPointerEntered(object? sender, PointerEventArgs e)
        {
            if (sender is VisualElement v && v.BindingContext is IFlyoutHoverable row) v.BackgroundColor = row.HoverBg;
        }

        private void OnFlyoutPointerExited(object? sender, PointerEventArgs e)
        {
            if (sender is VisualElement v && v.BindingContext is IFlyoutHoverable row) v.BackgroundColor = row.RowBg;
        }

        // ===== Jelenlét UI =====

        private void OnPresenceChanged() => Dispatcher.Dispatch(() => RefreshPresenceUi());

        /// <summary>Friss adat érkezett a szinkronból.</summary>
        private void OnSyncPulled() => Dispatcher.Dispatch(() => ReloadCurrentPage());

        /// <summary>Az oldalak megjelenéskor töltik be az adataikat: egy eltűnés–megjelenés pár újraolvastatja
        /// az éppen látható oldallal a szinkronból beolvasztott adatokat.</summary>
        internal void ReloadCurrentPage()
        {
            // With no current page there is nothing to reload.
            if (CurrentPage is not { } page) return;
            // Disappearing is sent before Appearing so the page goes through a normal
            // hide-and-show pair.
            page.SendDisappearing();
            page.SendAppearing();
        }

        private string CurrentPageLabel()
        {
            // Page title, then shell item title, then empty text.
            return CurrentPage?.Title ?? CurrentItem?.Title ?? string.Empty;
        }

        // ===== Szerkesztés-jelzés a beviteli mezőkön =====

        private void AttachFocusWatch(Page? page)
        {
            // The previous page is detached first, so handlers do not pile up and the focus
            // counter restarts at zero.
            DetachFocusWatch();
            _watchedPage = page;
            if (page == null) return;
            HookInputs(page);
            // Ha a vizuális fa még nem kész, a Loaded eseménykor újra felhookolja a beviteleket.
            page.Loaded += OnWatchedPageLoaded;
            // Controls the page adds later are hooked through this event.
            page.DescendantAdded += OnWatchedDescendantAdded;
        }

        // Controls the page adds later (e.g. an editor put into a detail panel) are watched and
        // made read-only too, once the code that added them has set them up.
        private void OnWatchedDescendantAdded(object? sender, ElementEventArgs e)
        {
            // Non-visual elements are ignored.
            if (e.Element is not VisualElement v) return;
            HookInput(v);
            // Deferred so the adding code can finish first; at run time it re-checks the read-only
            // state and that the event still belongs to the watched page.
            Dispatcher.Dispatch(() => { if (_currentReadOnly && sender == _watchedPage) DisableForReadOnly(v); });
        }

        private void OnWatchedPageLoaded(object? sender, EventArgs e)
        {
            if (_watchedPage != null)
            {
                HookInputs(_watchedPage);
                // Read-only is applied again once the full visual tree exists.
                ApplyReadOnly(_watchedPage);
            }
        }

        private void DetachFocusWatch()
        {
            if (_watchedPage != null)
            {
                _watchedPage.Loaded -= OnWatchedPageLoaded;
                _watchedPage.DescendantAdded -= OnWatchedDescendantAdded;
            }
            // Every focus handler is removed and editing is reported as false, so the next page
            // starts clean.
            foreach (var input in _watchedInputs)
            {
                input.Focused -= OnInputFocused;
                input.Unfocused -= OnInputUnfocused;
            }
            _watchedInputs.Clear();
            _focusedInputs = 0;
            _presence?.SetEditing(false);
        }

        private void HookInputs(Element root)
        {
            foreach (var v in Descendants(root)) HookInput(v);
            // After hooking, editing is reported from the inputs that were already focused.
            _presence?.SetEditing(_focusedInputs > 0);
        }

        private void HookInput(VisualElement v)
        {
            if (!IsInput(v)) return;
            // Add returns false for a control already watched, which keeps its handlers from being
            // attached twice.
            if (!_watchedInputs.Add(v)) return;
            v.Focused += OnInputFocused;
            v.Unfocused += OnInputUnfocused;
            // An input focused before it was hooked has already raised its Focused event, so it is
            // counted here.
            if (v.IsFocused) _focusedInputs++;
        }

        private void OnInputFocused(object? sender, FocusEventArgs e)
        {
            _focusedInputs++;
            _presence?.SetEditing(true);
        }

        private void OnInputUnfocused(object? sender, FocusEventArgs e)
        {
            // Clamped at zero so an extra Unfocused cannot drive the count negative; editing ends
            // only when the last focused input loses focus.
            _focusedInputs = Math.Max(0, _focusedInputs - 1);
            if (_focusedInputs == 0) _presence?.SetEditing(false);
        }
    }
}
