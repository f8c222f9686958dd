namespace Congregation.FieldService;

/// <summary>Start-up switches applied to the app's services.</summary>
public static class AppSwitches
{
    /// <summary>
    /// Called once from the App constructor. The only switch there is, GF_DISABLE_UPDATE_CHECK, is
    /// read where the update check starts, so nothing else needs applying.
    /// </summary>
    public static void ApplyServices()
    {
    }
}
