namespace Congregation.FieldService;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts => { fonts.AddFont("MaterialIcons-Regular.ttf", "MaterialIcons"); })
            .ConfigureMauiHandlers(handlers =>
            {
#if IOS || MACCATALYST
                            Microsoft.Maui.Handlers.DatePickerHandler.Mapper.AppendToMapping(
                            nameof(Microsoft.Maui.IDatePicker.Height),
                            (handler, view) =>
                            {
                                var picker = handler.PlatformView as UIKit.UIDatePicker;
                                if (picker is not null)
                                    picker.ContentMode = UIKit.UIViewContentMode.Center;
                            });
#endif
            });

        builder.Services.AddSingleton<Congregation.Core.Storage.IAppPreferences, Congregation.FieldService.Storage.MauiAppPreferences>();
        builder.Services.AddSingleton<Congregation.Crypto.ISecureKeyStore, Congregation.FieldService.Storage.SecureStorageKeyStore>();
        builder.Services.AddSingleton<Congregation.FieldService.Storage.FieldServiceRepositoryProvider>();
        builder.Services.AddSingleton<Congregation.FieldService.Storage.AppSettings>();
        builder.Services.AddSingleton<UpdateChecker>();
#if IOS || MACCATALYST
        builder.Services.AddSingleton<Congregation.FieldService.Printing.IHtmlPrinter, Congregation.FieldService.MacHtmlPrinter>();
#else
        builder.Services.AddSingleton<Congregation.FieldService.Printing.IHtmlPrinter, Congregation.FieldService.Printing.NoHtmlPrinter>();
#endif
        builder.Services.AddTransient<Congregation.FieldService.Pages.SchedulePage>();
        builder.Services.AddTransient<Congregation.FieldService.Pages.PeoplePage>();
        builder.Services.AddTransient<Congregation.FieldService.Pages.GroupsPage>();
        builder.Services.AddTransient<Congregation.FieldService.Pages.MeetingTimesPage>();
        builder.Services.AddTransient<Congregation.FieldService.Pages.UnavailabilityPage>();
        builder.Services.AddTransient<Congregation.FieldService.Pages.CircuitOverseerPage>();
        builder.Services.AddTransient<Congregation.FieldService.Pages.PrintPage>();
        builder.Services.AddTransient<Congregation.FieldService.Pages.BackupPage>();

        return builder.Build();
    }
}
