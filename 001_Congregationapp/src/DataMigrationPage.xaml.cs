using Congregation.Crypto;

namespace Congregation.App;

public partial class DataMigrationPage : ContentPage
{
    readonly ISecureKeyStore _keyStore;

    public DataMigrationPage(ISecureKeyStore keyStore)
    {
        InitializeComponent();
        _keyStore = keyStore;
    }

    async void OnExportClicked(object sender, EventArgs e)
    {
        if (!await BeginAsync("Visszafejtett másolat készítése…")) return;
        try
        {
            var plain = await Storage.DatabaseMigrator.ExportDecryptedAsync(_keyStore);

            if (DeviceInfo.Platform == DevicePlatform.WinUI)
            {
                var desk = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                var path = Path.Combine(desk, "congregation-export.db");
                // Overwrites any earlier export at the same desktop path without asking.
                File.Copy(plain, path, true);
                StatusLabel.Text =
                    "Kész. A visszafejtett másolat itt van:\n" + path + "\n\nVidd át az új gépre, majd ott „Import fájlból…”. A fájl titkosítatlan — átvitel után töröld.";
                await DisplayAlertAsync("Export kész",
                    "A fájl elkészült:\n" + path, "OK");
                return;
            }

#if IOS || MACCATALYST
            // Only WinUI returns above, so this branch runs on Mac Catalyst, where the UIKit
            // document picker lets the user choose where the decrypted copy is saved.
            var url = Foundation.NSUrl.FromFilename(plain);
            var picker = new UIKit.UIDocumentPickerViewController(new[] { url }, asCopy: true);
            var vc = Microsoft.Maui.ApplicationModel.Platform.GetCurrentUIViewController();
            if (vc is not null)
            {
                // A popover presentation needs a source view and rect; anchoring a zero-size rect
                // at the view's centre with no arrow shows the picker centred instead of pointing
                // at a control.
                if (picker.PopoverPresentationController is { } pop)
                {
                    pop.SourceView = vc.View;
                    pop.SourceRect = new CoreGraphics.CGRect(vc.View.Bounds.Width / 2, vc.View.Bounds.Height / 2, 0, 0);
                    pop.PermittedArrowDirections = 0;
                }
                vc.PresentViewController(picker, true, null);
                // Presenting the picker returns at once, so this status means the picker is open,
                // not that the file was saved; the finally block re-enables the buttons while it
                // is still showing.
                StatusLabel.Text =
                    "Válaszd ki a mentés helyét (pl. Asztal / Fájlok), majd vidd át az új gépre. A fájl titkosítatlan — átvitel után töröld.";
            }
            else
                StatusLabel.Text = "Nem sikerült megnyitni a mentés ablakot.";
#else
            // Other platforms offer the decrypted copy through the share sheet.
            await Share.Default.RequestAsync(new ShareFileRequest("Visszafejtett másolat", new ShareFile(plain)));
            StatusLabel.Text =
                "Kész. A visszafejtett másolat itt van:\n" + plain + "\n\nVidd át az új gépre, majd ott „Import fájlból…”. A fájl titkosítatlan — átvitel után töröld.";
#endif
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Hiba az exportálás közben: " + ex.Message;
            await DisplayAlertAsync("Export hiba", ex.Message, "OK");
        }
        finally { End(); }
    }

    async void OnImportClicked(object sender, EventArgs e)
    {
        FileResult? file;
        try
        {
            file = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "Válaszd ki a régi gépről áthozott congregation-export.db fájlt" });
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Import", "A fájl kiválasztása nem sikerült: " + ex.Message, "OK");
            return;
        }
        // A null result means the user cancelled the picker, so nothing is changed.
        if (file is null) return;

        var ok = await DisplayAlertAsync("Biztosan importálsz?",
            "Ez FELÜLÍRJA az ezen a gépen tárolt összes adatot a kiválasztott fájl tartalmával. Ez nem vonható vissza.",
            "Importálás", "Mégse");
        if (!ok) return;

        // The confirmation comes before BeginAsync, so cancelling never leaves the buttons
        // disabled.
        if (!await BeginAsync("Importálás és újratitkosítás…")) return;
        try
        {
            await Storage.DatabaseMigrator.ImportPlaintextAsync(_keyStore, file.FullPath);
            // The page only reports that a restart is needed; it does not reload the imported data
            // itself.
            StatusLabel.Text = "Az import sikeres. Zárd be és indítsd újra az appot, hogy az új adatok mindenhol megjelenjenek.";
            await DisplayAlertAsync("Import kész", "Az adatok importálva. Indítsd újra az appot a frissítéshez.", "OK");
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Hiba az importálás közben: " + ex.Message;
            await DisplayAlertAsync("Import hiba", ex.Message, "OK");
        }
        finally { End(); }
    }

    async Task<bool> BeginAsync(string status)
    {
        Busy.IsRunning = Busy.IsVisible = true;
        ExportButton.IsEnabled = ImportButton.IsEnabled = false;
        StatusLabel.Text = status;
        // Yields so the busy indicator and disabled buttons can render before the awaited work
        // begins.
        await Task.Yield();
        // Always returns true, so the early-return checks at the call sites never trigger.
        return true;
    }

    void End()
    {
        Busy.IsRunning = Busy.IsVisible = false;
        ExportButton.IsEnabled = ImportButton.IsEnabled = true;
    }
}
