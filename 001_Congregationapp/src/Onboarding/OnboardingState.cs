namespace Congregation.App.Onboarding;

/// <summary>
/// Az első indítás / beléptetés állapotának tárolása.
/// </summary>
/// <remarks>
/// A beállításokat a Microsoft.Maui.Storage.Preferences tárolja.
///
/// A tartalmuk:
/// - onboarding_complete: igaz, ha a beléptetés befejeződött.
/// - user_first_name / user_email: a felhasználó keresztneve és e-mail címe.
/// - app_language: a felület nyelve (alapértelmezés: Magyar).
/// - local_user_id / is_administrator / access_granted / my_person_id: helyi identitás és hozzáférésállapot.
/// </remarks>
public static class OnboardingState
{
    private const string CompleteKey = "onboarding_complete";
    private const string FirstNameKey = "user_first_name";
    private const string EmailKey = "user_email";
    private const string LanguageKey = "app_language";
    private const string LocalUserIdKey = "local_user_id";
    private const string IsAdminKey = "is_administrator";
    private const string AccessGrantedKey = "access_granted";
    private const string MyPersonIdKey = "my_person_id";

    /// <summary>Igaz, ha a beléptetés befejeződött.</summary>
    public static bool IsComplete
    {
        get => Preferences.Default.Get(CompleteKey, false);
        set => Preferences.Default.Set(CompleteKey, value);
    }

    /// <summary>A felhasználó keresztneve.</summary>
    public static string FirstName
    {
        get => Preferences.Default.Get(FirstNameKey, string.Empty);
        // Null is stored as an empty string, so the getter never returns null.
        set => Preferences.Default.Set(FirstNameKey, value ?? string.Empty);
    }

    /// <summary>A felhasználó e-mail címe.</summary>
    public static string Email
    {
        get => Preferences.Default.Get(EmailKey, string.Empty);
        set => Preferences.Default.Set(EmailKey, value ?? string.Empty);
    }

    /// <summary>Felhasználói felület nyelve.</summary>
    public static string Language
    {
        get => Preferences.Default.Get(LanguageKey, "Magyar");
        // Null, empty or whitespace falls back to "Magyar", so Language never returns a blank
        // value.
        set => Preferences.Default.Set(LanguageKey, string.IsNullOrWhiteSpace(value)
            ? "Magyar"
            : value);
    }

    /// <summary>A helyi felhasználó egyedi azonosítója.</summary>
    public static Guid LocalUserId
    {
        // A missing or unparsable stored value reads as Guid.Empty, which callers treat as "no
        // local user yet"; EnsureLocalUser relies on this.
        get => Guid.TryParse(Preferences.Default.Get(LocalUserIdKey, string.Empty), out var id) ? id : Guid.Empty;
        // Stored as a string because Preferences has no Guid overload; the getter parses it back.
        set => Preferences.Default.Set(LocalUserIdKey, value.ToString());
    }

    /// <summary>
    /// Returns the stored id, creating and persisting a new one only on first call, so the id stays
    /// stable across launches until preferences are wiped.
    /// </summary>
    public static Guid EnsureLocalUser()
    {
        if (LocalUserId == Guid.Empty) LocalUserId = Guid.NewGuid();
        return LocalUserId;
    }

    /// <summary>A felhasználóhoz kötött személy.</summary>
    public static Guid MyPersonId
    {
        // Guid.Empty means no person is linked; ClearIdentity writes it back to unlink.
        get => Guid.TryParse(Preferences.Default.Get(MyPersonIdKey, string.Empty), out var id) ? id : Guid.Empty;
        set => Preferences.Default.Set(MyPersonIdKey, value.ToString());
    }

    /// <summary>Adminisztrátor szerepkör.</summary>
    public static bool IsAdministrator
    {
        get => Preferences.Default.Get(IsAdminKey, false);
        set => Preferences.Default.Set(IsAdminKey, value);
    }

    /// <summary>Az admin által engedélyezett hozzáférés.</summary>
    public static bool AccessGranted
    {
        get => Preferences.Default.Get(AccessGrantedKey, false);
        set => Preferences.Default.Set(AccessGrantedKey, value);
    }

    /// <summary>Admin szerepkör vagy admin által engedélyezett hozzáférés esetén teljes hozzáférés.</summary>
    public static bool HasAppAccess => IsAdministrator || AccessGranted;

    /// <summary>Helyi identitás és hozzáférésállapot törlése.</summary>
    public static void ClearIdentity()
    {
        // LocalUserId and Language are left untouched, so a later EnsureLocalUser returns the same
        // id and the chosen language survives sign-out.
        IsComplete = false;
        FirstName = string.Empty;
        Email = string.Empty;
        MyPersonId = Guid.Empty;
        AccessGranted = false;
        IsAdministrator = false;
    }
}
