namespace Congregation.FieldService;

/// <summary>Opens the system file picker for a file to read.</summary>
public static class FileUpload
{
    /// <summary>One file, or null when cancelled; the extensions name what the caller reads and title the picker.</summary>
    public static Task<FileResult?> PickFileAsync(params string[] extensions) =>
        FilePicker.Default.PickAsync(new PickOptions { PickerTitle = string.Join(", ", extensions.Select(e => "." + e)) });
}
