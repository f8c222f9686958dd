/*
 * Builds the shell's locked side panel in code. A blue header holds the user's name, the
 * congregation code and a sign-out button. Below it, a gradient rail list and a white submenu list
 * share one row template. Every page is then registered as its own ShellContent under a route. The
 * four view fields are only usable after InitializeComponent has run. Both lists use
 * SelectionMode.None, so rows react only through the tap, pointer and binding-change handlers that
 * the template attaches.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Congregation.App
{
    public partial class AppShell : Shell
    {
        /// <summary>
        /// Null-forgiving placeholder; the real label is created in InitializeComponent, so
        /// touching it before that call would throw.
        /// </summary>
        private Label FlyoutUserNameLabel = null!;
        private Label FlyoutCongregationCodeLabel = null!;
        private CollectionView RailList = null!;
        private CollectionView SubmenuList = null!;

        /// <summary>
        /// The rail column is sized by RailWidth, and the submenu takes the rest of the FlyoutWidth
        /// set below.
        /// </summary>
        private void InitializeComponent()
        {
            var headerBlue = Color.FromArgb("#2496C6");

            FlyoutBehavior = FlyoutBehavior.Locked;
            FlyoutWidth = 258d;
            if (Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue("Primary", out var primary) == true)
                SetValue(Shell.BackgroundColorProperty, primary);
            Shell.SetTitleColor(this, Colors.White);
            Shell.SetForegroundColor(this, Colors.White);
            FlyoutBackgroundColor = Color.FromArgb("#F2F2F2");

            // Fiókpanel: fejléc (név + gyülekezeti kód + kilépés), alatta rail és almenü
            var flyoutGrid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star),
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(RailWidth)),
                    new ColumnDefinition(GridLength.Star),
                },
                BackgroundColor = Colors.White,
            };

            var header = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                },
                Padding = new Thickness(12d, 10d),
                BackgroundColor = headerBlue,
            };
            Grid.SetRow(header, 0);
            Grid.SetColumnSpan(header, 2);

            var headerTexts = new VerticalStackLayout
            {
                Spacing = 2d,
                VerticalOptions = LayoutOptions.Center,
            };

            FlyoutUserNameLabel = new Label
            {
                StyleId = "FlyoutUserNameLabel",
                Text = "—",
                TextColor = Colors.White,
                FontAttributes = FontAttributes.Bold,
                LineBreakMode = LineBreakMode.TailTruncation,
            };
            FlyoutUserNameLabel.SetDynamicResource(Label.FontSizeProperty, "Fs14");
            headerTexts.Children.Add(FlyoutUserNameLabel);

            FlyoutCongregationCodeLabel = new Label
            {
                StyleId = "FlyoutCongregationCodeLabel",
                Text = "—",
                TextColor = Colors.White,
                Opacity = 0.9,
                LineBreakMode = LineBreakMode.TailTruncation,
            };
            FlyoutCongregationCodeLabel.SetDynamicResource(Label.FontSizeProperty, "Fs12");
            headerTexts.Children.Add(FlyoutCongregationCodeLabel);

            header.Children.Add(headerTexts);

            var signOutButton = new Button
            {
                Text = "Kilépés",
                BackgroundColor = Colors.White,
                TextColor = headerBlue,
                Padding = new Thickness(12d, 6d),
                Margin = new Thickness(8d, 0d, 0d, 0d),
                VerticalOptions = LayoutOptions.Center,
            };
            Grid.SetColumn(signOutButton, 1);
            signOutButton.Clicked += OnSignOutClicked;
            signOutButton.SetDynamicResource(Button.FontSizeProperty, "Fs13_5");
            header.Children.Add(signOutButton);

            flyoutGrid.Children.Add(header);

            // Rail: színátmenetes háttér
            var railScroll = new ScrollView
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Default,
            };
            Grid.SetRow(railScroll, 1);
            Grid.SetColumn(railScroll, 0);

            var railGradient = new LinearGradientBrush
            {
                StartPoint = new Point(0d, 0d),
                EndPoint = new Point(0d, 1d),
            };
            railGradient.GradientStops.Add(new GradientStop { Color = Color.FromArgb("#28A9CE"), Offset = 0f });
            railGradient.GradientStops.Add(new GradientStop { Color = Color.FromArgb("#2C7EC2"), Offset = 1f });

            RailList = new CollectionView
            {
                StyleId = "RailList",
                SelectionMode = SelectionMode.None,
                Background = railGradient,
            };
            RailList.ItemTemplate = new DataTemplate(() => FlyoutRowView(rail: true));
            railScroll.Content = RailList;
            flyoutGrid.Children.Add(railScroll);

            // Almenü panel
            var submenuPane = new Grid
            {
                BackgroundColor = Colors.White,
                Padding = new Thickness(0d, 8d, 0d, 0d),
            };
            Grid.SetRow(submenuPane, 1);
            Grid.SetColumn(submenuPane, 1);

            SubmenuList = new CollectionView
            {
                StyleId = "SubmenuList",
                SelectionMode = SelectionMode.None,
                BackgroundColor = Colors.White,
            };
            SubmenuList.ItemTemplate = new DataTemplate(() => FlyoutRowView(rail: false));
            submenuPane.Children.Add(SubmenuList);
            flyoutGrid.Children.Add(submenuPane);

            FlyoutContent = flyoutGrid;

            // Oldalak és útvonalak
            AddPage("Én", typeof(ProfilePage), "Profile");
            AddPage("⚙ Megjelenés (betűméret)", typeof(AppearancePage), "Appearance");
            AddPage("⇄ Adatok átvitele", typeof(DataMigrationPage), "DataMigration");
            AddPage("⤓ Import / Export (NWS)", typeof(ImportExportPage), "ImportExport");
            AddPage("🔄 Gyülekezeti megosztás", typeof(SharingPage), "Sharing");
            AddPage("👥 Felhasználók (jogosultságok)", typeof(UsersPermissionsPage), "Users");
            AddPage("Gyülekezet áttekintése", typeof(CongregationOverviewPage), "CongregationOverview");
            AddPage("Gyülekezeti információk", typeof(CongregationInfoPage), "CongregationInfo");
            AddPage("Személyek", typeof(MainPage), "MainPage");
            AddPage("Szántóföldi csoportok", typeof(ServiceGroupsPage), "ServiceGroups");
            AddPage("Összejöveteli létszám", typeof(MeetingAttendancePage), "MeetingAttendance");
            AddPage("Gyülekezeti feladatok", typeof(CongregationRolesPage), "CongregationRoles");
            AddPage("Szántóföldi jelentés", typeof(FieldServiceReportEntryPage), "SzantofoldiJelentes");
            AddPage("Gyülekezeti összesítő (S-1)", typeof(FieldServiceSummaryPage), "SzantofoldiOsszesito");
            AddPage("Gyülekezeti kimutatás", typeof(FieldServiceStatisticsPage), "SzantofoldiStatisztika");
            AddPage("Gyülekezeti események", typeof(GyulekezetiEsemenyekPage), "GyulekezetiEsemenyek");
            AddPage("KÖF szolgálati hét", typeof(KofSzolgalatiHetPage), "KofSzolgalatiHet");
            AddPage("Faliújság", typeof(FaliujsagPage), "Faliujsag");
            AddPage("Heti programterv", typeof(HetiProgramtervPage), "HetiProgramterv");
            AddPage("Életünk és szolgálatunk", typeof(LifeAndMinistrySchedulePage), "LifeAndMinistrySchedule");
            AddPage("Helyi szükségletek", typeof(HelyiSzuksegletekPage), "HelyiSzuksegletek");
            AddPage("Nyilvános előadások", typeof(PublicTalkSchedulePage), "PublicTalkSchedule");
            AddPage("Nyilvános előadások – Máshol", typeof(SpeakerAwayPage), "SpeakerAway");
            AddPage("Feladatok", typeof(FeladatokPage), "Feladatok");
            AddPage("Takarítás", typeof(TakaritasPage), "Takaritas");
            AddPage("Szántóföldi szolgálat", typeof(SzantofoldiPage), "Szantofoldi");
            AddPage("Közterületi tanúskodás", typeof(KozteruletiTanuskodasPage), "KozteruletiTanuskodas");
            AddPage("Publikálási beállítások", typeof(ProgramtervSettingsPage), "ProgramtervSettings");
            AddPage("Előadások", typeof(PublicTalkOutlinesPage), "PublicTalkOutlines");
            AddPage("Gyülekezetek és előadók", typeof(CongregationsAndSpeakersPage), "CongregationsAndSpeakers");
            AddPage("Területek", typeof(TerritoriesPage), "Territories");
            AddPage("Testvérek a térképen", typeof(PeopleMapPage), "PeopleMap");
            AddPage("NW Publisher app", typeof(MobileAppPage), "MobileApp");
            AddPage("NWP app felhasználók", typeof(MobileAppUsersPage), "MobileAppUsers");
            AddPage("📱 GatherFlow – Eszközök", typeof(MobileAppDevicesPage), "MobileAppDevices");
            AddPage("📨 Üzenetküldés", typeof(MessageComposePage), "MessageCompose");
            AddPage("📤 Elküldött üzenetek", typeof(SentMessagesPage), "SentMessages");
            AddPage("✉\uFE0F E-mail beállítás", typeof(EmailSettingsPage), "EmailSettings");
            AddPage("NWP alkalmazásbeállítások", typeof(MobileAppSettingsPage), "MobileAppSettings");
            AddPage("Nyomtatás", typeof(PrintPage), "Print");
            AddPage("Súgó", typeof(HelpPage), "Help");
        }

        /// <summary>A rail row (icon over the section's title) or a submenu row (the link's title), with its tap and hover handlers.</summary>
        private View FlyoutRowView(bool rail)
        {
            var title = new Label
            {
                TextColor = rail ? Colors.White : Color.FromArgb("#222222"),
                HorizontalTextAlignment = rail ? TextAlignment.Center : TextAlignment.Start,
                LineBreakMode = LineBreakMode.WordWrap,
            };
            // Rows bind by property name, so every item fed to either list must expose Title. Rail
            // items must also expose Icon.
            title.SetBinding(Label.TextProperty, nameof(FlyoutRow.Title));
            title.SetDynamicResource(Label.FontSizeProperty, rail ? "Fs11" : "Fs14");
            var row = new VerticalStackLayout { Padding = rail ? new Thickness(4d, 8d) : new Thickness(14d, 10d), Spacing = 2d };
            if (rail)
            {
                var icon = new Label { TextColor = Colors.White, HorizontalTextAlignment = TextAlignment.Center };
                icon.SetBinding(Label.TextProperty, nameof(RailIcon.Icon));
                icon.SetDynamicResource(Label.FontSizeProperty, "Fs22");
                row.Children.Add(icon);
            }
            row.Children.Add(title);
            var tap = new TapGestureRecognizer();
            // One template serves both lists. The rail flag alone decides the layout and which tap
            // handler a row gets.
            tap.Tapped += rail ? OnRailIconTapped : OnFlyoutLinkTapped;
            row.GestureRecognizers.Add(tap);
            var pointer = new PointerGestureRecognizer();
            pointer.PointerEntered += OnFlyoutPointerEntered;
            pointer.PointerExited += OnFlyoutPointerExited;
            row.GestureRecognizers.Add(pointer);
            // Collection views reuse row views for different items, so per-item state has to be
            // refreshed here rather than when the row is built.
            row.BindingContextChanged += OnFlyoutRowBindingChanged;
            return row;
        }

        /// <summary>
        /// Items keep the order of these calls, which sets the order of the shell's pages.
        /// </summary>
        private void AddPage(string title, Type pageType, string route)
        {
            // Each page becomes its own ShellContent, and the ContentTemplate defers creating the
            // page until its route is first shown.
            Items.Add(new ShellContent
            {
                Title = title,
                ContentTemplate = new DataTemplate(pageType),
                Route = route,
            });
        }
    }
}
