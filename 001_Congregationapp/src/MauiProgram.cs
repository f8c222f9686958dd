using Congregation.App.Permissions;
using Congregation.App.Storage;
using Congregation.App.Sync;
using Congregation.Core.MeetingWorkbook;
using Congregation.FieldService;

namespace Congregation.App;

public static class MauiProgram
{
    /// <summary>The built app's services, for code that is not handed them.</summary>
    public static IServiceProvider Services { get; private set; } = null!;

    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureMauiHandlers(handlers =>
            {
#if IOS || MACCATALYST
                handlers.AddHandler<Controls.MenuPicker, MenuPickerHandler>();
#endif
            });

        builder.Services.AddSingleton<Congregation.Core.Storage.IAppPreferences, MauiAppPreferences>();
        builder.Services.AddSingleton<Congregation.Crypto.ISecureKeyStore, SecureStorageKeyStore>();
        builder.Services.AddSingleton<Congregation.Crypto.IKeyDerivation, Congregation.Crypto.Argon2idKeyDerivation>();
        builder.Services.AddSingleton<CongregationRepositoryProvider>();
        builder.Services.AddSingleton<PublicTalkOutlineWebSync>();
        builder.Services.AddSingleton(sp => new MeetingWorkbookWebImporter(sp.GetRequiredService<Congregation.Core.Storage.IAppPreferences>()));
        builder.Services.AddSingleton<SyncCoordinator>();
        builder.Services.AddSingleton<PresenceService>();
        builder.Services.AddSingleton<SharingOnboardingService>();
        builder.Services.AddSingleton<SyncReupload>();
        builder.Services.AddSingleton<IdentityService>();
        builder.Services.AddSingleton<MenuAccessService>();
        builder.Services.AddSingleton<UpdateChecker>();
        builder.Services.AddSingleton<LocalBackupService>();
        builder.Services.AddSingleton<GmailOAuthSender>();
        builder.Services.AddSingleton<MicrosoftOAuthSender>();
        builder.Services.AddSingleton<SmtpEmailSender>();
        builder.Services.AddSingleton<EmailService>();
#if IOS || MACCATALYST
        builder.Services.AddSingleton<Printing.IHtmlPrinter, MacHtmlPrinter>();
#else
        builder.Services.AddSingleton<Printing.IHtmlPrinter, Printing.NoHtmlPrinter>();
#endif

        var app = builder.Build();
        Services = app.Services;
        return app;
    }
}
