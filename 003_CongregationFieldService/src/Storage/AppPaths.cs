namespace Congregation.FieldService.Storage;

/// <summary>File names and format markers the app writes.</summary>
public static class AppPaths
{
    public const string DatabaseFileName = "fieldservice.db";
    public const int BackupFormatVersion = 1;
    public const string ApkName = "Congregation.FieldService";
}
