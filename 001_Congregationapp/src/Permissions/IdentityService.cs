/*
 * Finds which downloaded person record belongs to the local user and turns that into the access
 * and administrator flags kept in the static OnboardingState. Every lookup goes through
 * FindMeAsync, which fetches all people from the repository and passes them to MatchMe. MatchMe
 * matches by normalized e-mail when one is stored and otherwise by the stored person id, and an
 * e-mail match writes that id back into OnboardingState. RefreshAccessAsync checks the matched
 * person's sharing flags and global permission grant. The seeding methods create the person and a
 * full admin grant when they are missing, and DescribePendingAsync builds the message shown when
 * access is refused.
 */
using Congregation.App.Onboarding;
using Congregation.App.Storage;
using Congregation.Core.Entities;
using Congregation.Core.Storage;
using Tasks = System.Threading.Tasks;
using Thread = System.Threading;

namespace Congregation.App.Permissions;

/// <summary>
/// Megkeresi a telefon felhasználóját a letöltött személyek között (e-mail-cím, ennek
/// hiányában a tárolt azonosító alapján), és ebből dönti el a hozzáférést és az
/// adminisztrátori jogot (lásd <see cref="MenuAccessService"/>).
/// </summary>
public sealed class IdentityService
{
    /// <summary>
    /// Each method awaits the provider for the repository again rather than keeping the repository
    /// in a field.
    /// </summary>
    private readonly CongregationRepositoryProvider _repositoryProvider;

    public IdentityService(CongregationRepositoryProvider repositoryProvider)
    {
        _repositoryProvider = repositoryProvider;
    }

    /// <summary>Most melyik személy vagy. Null, ha nem vagy a személyek közt.</summary>
    public async Tasks.Task<Guid?> ResolveMyPersonIdAsync(Thread.CancellationToken cancellationToken = default)
    {
        // When there is no match the result is null rather than an exception, and an e-mail match
        // has already stored its id in OnboardingState by this point.
        return (await FindMeAsync(cancellationToken).ConfigureAwait(false))?.Id;
    }

    /// <summary>
    /// Újraolvassa a személyeket, és beállítja a hozzáférést: visszavont vagy app-hozzáférés
    /// nélküli személytől elveszi, különben a globális jogosultság alapján állítja be az
    /// adminisztrátori jelzőt.
    /// </summary>
    public async Tasks.Task<bool> RefreshAccessAsync(Thread::CancellationToken cancellationToken = default)
    {
        // The full people list is requested again, so flags changed since the last call are taken
        // into account.
        var me = await FindMeAsync(cancellationToken).ConfigureAwait(false);
        if (me is null)
        {
            // Nincs találat: a már adminisztrátorként bent lévőt nem zárjuk ki.
            if (OnboardingState.IsAdministrator)
            {
                OnboardingState.AccessGranted = true;
                return true;
            }
            // In this branch IsAdministrator is already false, so only AccessGranted needs to be
            // cleared.
            OnboardingState.AccessGranted = false;
            return false;
        }

        // Access is refused when sharing is revoked or when both flags are off; either flag alone
        // is enough. Example: IsSharedPerson false, CanUseMobileApp true and status Active passes
        // this check.
        if (me.SharingStatus == SharingStatus.Revoked || (!me.IsSharedPerson && !me.CanUseMobileApp))
        {
            OnboardingState.AccessGranted = false;
            // The admin flag is cleared as well. On the next refresh, a person who is no longer
            // found then also misses the administrator fallback above.
            OnboardingState.IsAdministrator = false;
            return false;
        }

        // Access is set before the grant lookup. If that lookup throws, the user stays admitted
        // and the admin flag keeps its previous value.
        OnboardingState.AccessGranted = true;
        var grant = await (await _repositoryProvider.GetRepositoryAsync().ConfigureAwait(false))
            .FindGlobalPermissionGrantAsync(me.Id, cancellationToken)
            .ConfigureAwait(false);
        // A missing grant and a grant with IsAdmin false both give false; only an explicit true
        // makes the user an administrator.
        OnboardingState.IsAdministrator = grant?.IsAdmin == true;
        return true;
    }

    /// <summary>
    /// Az első (alapító) felhasználót adminisztrátorként veszi fel, és azonnal beengedi.
    /// </summary>
    public async Tasks.Task<Guid> SeedCreatorAsync(string firstName, string? email,
        Thread::CancellationToken cancellationToken = default)
    {
        // The flags are set only after seeding returns, so a failed save leaves the previous flags
        // unchanged.
        var personId = await EnsureAdminSeededAsync(firstName, email, cancellationToken).ConfigureAwait(false);
        OnboardingState.IsAdministrator = true;
        OnboardingState.AccessGranted = true;
        return personId;
    }

    /// <summary>
    /// Felveszi a helyi felhasználót személyként, ha még nincs a személyek között, és teljes
    /// globális jogosultságot ad neki.
    /// </summary>
    public async Tasks.Task<Guid> EnsureAdminSeededAsync(string? firstName = null, string? email = null,
        Thread::CancellationToken cancellationToken = default)
    {
        var repo = await _repositoryProvider.GetRepositoryAsync().ConfigureAwait(false);
        // An id that is already stored is reused; otherwise OnboardingState.EnsureLocalUser
        // supplies one.
        var personId = OnboardingState.MyPersonId != Guid.Empty
            ? OnboardingState.MyPersonId
            : OnboardingState.EnsureLocalUser();
        var now = DateTimeOffset.UtcNow;
        // The name is chosen in this order: the trimmed argument, then the stored first name, then
        // the fixed fallback text. Example: "  Anna " gives "Anna", and null with no stored name
        // gives the fallback.
        var name = !string.IsNullOrWhiteSpace(firstName)
            ? firstName.Trim()
            : string.IsNullOrWhiteSpace(OnboardingState.FirstName)
                ? "Adminisztrátor"
                : OnboardingState.FirstName;
        // The e-mail follows the same order, except that the last fallback is null. The stored
        // e-mail is used without trimming.
        string? mail = !string.IsNullOrWhiteSpace(email)
            ? email!.Trim()
            : string.IsNullOrWhiteSpace(OnboardingState.Email) ? null : OnboardingState.Email;

        var people = await repo.GetAllPeopleAsync(cancellationToken).ConfigureAwait(false);
        // A person is created only when no returned record has this id. An existing record, even
        // one flagged IsRemoved, is left untouched and does not get the new name or e-mail.
        if (people.All(p => p.Id != personId))
        {
            // Both access flags are on and the status is Active, so RefreshAccessAsync will admit
            // this person.
            var person = new Person
            {
                Id = personId,
                DisplayName = name,
                FullName = name,
                Gender = Gender.Male,
                CreatedAt = now,
                UpdatedAt = now,
                UpdatedBy = personId,
                FirstName = name,
                Email = mail,
                IsSharedPerson = true,
                CanUseMobileApp = true,
                SharingStatus = SharingStatus.Active
            };
            await repo.SavePersonAsync(person, cancellationToken).ConfigureAwait(false);
        }

        // The grant is written unless it already has both flags true. A null grant, or one with
        // only one of the two flags set, is replaced with a full grant.
        if (await repo.FindGlobalPermissionGrantAsync(personId, cancellationToken).ConfigureAwait(false) is not { IsAdmin: true, IsSharingAdministrator: true })
        {
            // Adminisztrátor és megosztás-adminisztrátor egyszerre.
            await repo.SaveGlobalPermissionGrantAsync(new GlobalPermissionGrant
            {
                PersonId = personId,
                IsAdmin = true,
                IsSharingAdministrator = true,
                UpdatedAt = now,
                UpdatedBy = personId
            }, cancellationToken).ConfigureAwait(false);
        }

        // The id is stored last, so OnboardingState changes only after both saves have succeeded.
        OnboardingState.MyPersonId = personId;
        return personId;
    }

    /// <summary>
    /// Megkeresi a saját személyt; ha nincs meg, de van megadott e-mail-cím, felveszi
    /// megosztott személyként.
    /// </summary>
    public async Tasks.Task<Guid?> EnsureMyPersonAsync(Thread::CancellationToken cancellationToken = default)
    {
        var existing = await FindMeAsync(cancellationToken).ConfigureAwait(false);
        if (existing is not null)
        {
            OnboardingState.MyPersonId = existing.Id;
            return existing.Id;
        }

        var email = OnboardingState.Email;
        // Without a stored e-mail no record is created, and the caller gets null, the same result
        // as a failed match.
        if (string.IsNullOrWhiteSpace(email))
        {
            return null;
        }

        var repo = await _repositoryProvider.GetRepositoryAsync().ConfigureAwait(false);
        // Reaching this point means no non-removed person has the stored e-mail. This list also
        // contains removed records, so a stored id held by a removed person, or by a person with a
        // different e-mail, leads to a new random Guid.
        var people = await repo.GetAllPeopleAsync(cancellationToken).ConfigureAwait(false);
        // A stored id that already belongs to a person is not reused for the new record.
        var personId = OnboardingState.MyPersonId == Guid.Empty
            ? OnboardingState.EnsureLocalUser()
            : people.Any(p => p.Id == OnboardingState.MyPersonId)
                ? Guid.NewGuid()
                : OnboardingState.MyPersonId;
        var now = DateTimeOffset.UtcNow;
        // With no stored first name, the trimmed e-mail is used for DisplayName, FullName and
        // FirstName.
        var displayName = string.IsNullOrWhiteSpace(OnboardingState.FirstName)
            ? email.Trim()
            : OnboardingState.FirstName;

        // IsSharedPerson true with Active status is enough for RefreshAccessAsync to grant access.
        // CanUseMobileApp is not set here, and no permission grant is written, so this step gives
        // no administrator right.
        var person = new Person
        {
            Id = personId,
            DisplayName = displayName,
            FullName = displayName,
            Gender = Gender.Male,
            CreatedAt = now,
            UpdatedAt = now,
            UpdatedBy = personId,
            FirstName = displayName,
            Email = email.Trim(),
            IsSharedPerson = true,
            SharingStatus = SharingStatus.Active
        };
        await repo.SavePersonAsync(person, cancellationToken).ConfigureAwait(false);

        // Once the id is stored, later lookups without an e-mail find this record through the id
        // path of MatchMe.
        OnboardingState.MyPersonId = personId;
        return personId;
    }

    /// <summary>Bejegyzi a felhasználó utolsó aktivitását és platformját.</summary>
    public async Tasks.Task StampActivityAsync(Guid personId, string platform, Thread::CancellationToken cancellationToken = default)
    {
        var repo = await _repositoryProvider.GetRepositoryAsync().ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow;
        // One activity entry is written per call, with LastSeenUtc and UpdatedAt taken from the
        // same UTC instant.
        await repo.SaveUserActivityAsync(new UserActivity
        {
            PersonId = personId,
            LastSeenUtc = now,
            Platform = platform,
            UpdatedAt = now,
            UpdatedBy = personId
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// This lookup is shared by ResolveMyPersonIdAsync, RefreshAccessAsync and EnsureMyPersonAsync.
    /// It reads the whole list on each call and can change OnboardingState.MyPersonId through
    /// MatchMe.
    /// </summary>
    private async Tasks.Task<Person?> FindMeAsync(Thread::CancellationToken cancellationToken)
    {
        var people = await (await _repositoryProvider.GetRepositoryAsync().ConfigureAwait(false)).GetAllPeopleAsync(cancellationToken).ConfigureAwait(false);
        return MatchMe(people);
    }

    /// <summary>
    /// Magyarázó szöveg arra, miért nem sikerült a belépés.
    /// </summary>
    public async Tasks.Task<string> DescribePendingAsync(Thread::CancellationToken cancellationToken = default)
    {
        // Removed people are dropped first, so every count in the messages covers only non-removed
        // records.
        var people = (await (await _repositoryProvider.GetRepositoryAsync().ConfigureAwait(false)).GetAllPeopleAsync(cancellationToken).ConfigureAwait(false))
            .Where(p => !p.IsRemoved).ToList();

        // An empty list means nothing has arrived through sharing, and that message takes priority
        // over any e-mail mismatch.
        if (people.Count == 0)
        {
            return "Még egy személy sem jött le a megosztásból. Nyomd a Frissítést; ha ez megmarad, a Windows gép nincs szinkronban a gyülekezettel.";
        }

        // The checks run in the same order as in RefreshAccessAsync. The last message covers a
        // matched person who passes both checks.
        var me = MatchMe(people);
        if (me is not null)
        {
            if (me.SharingStatus == SharingStatus.Revoked)
            {
                return $"Megtaláltalak ({me.DisplayName}), de a hozzáférésed vissza van vonva.";
            }
            if (!me.IsSharedPerson && !me.CanUseMobileApp)
            {
                return $"Megtaláltalak ({me.DisplayName}), de a személyadatlapodon nincs bekapcsolva az asztali vagy mobil app hozzáférés. Kapcsold be bármelyik gépen — a két kapcsoló együtt mozog.";
            }
            return $"Megtaláltalak ({me.DisplayName}), de a belépés még nem sikerült. Próbáld a Frissítést.";
        }

        // When there is no match, the counts show whether the stored e-mail is missing or differs
        // from every person's e-mail. The e-mail shown is only trimmed, while matching also
        // removes inner whitespace and lowercases.
        var sent = OnboardingState.Email?.Trim() ?? string.Empty;
        var withEmail = people.Count(p => !string.IsNullOrWhiteSpace(p.Email));
        if (string.IsNullOrEmpty(sent))
        {
            return $"{people.Count} személy letöltve. Add meg ugyanazt az e-mailt, amivel a mobil appba beléptél.";
        }
        return $"{people.Count} személy letöltve, {withEmail} rendelkezik e-mail-címmel. A „{sent}” címhez nincs találat. Ez ugyanaz a cím legyen, mint a személy adatlapján — utána Frissítés.";
    }

    /// <summary>
    /// A saját személy keresése: megadott e-mail-cím esetén az alapján, különben a tárolt
    /// azonosító alapján. Találatkor az e-mail szerinti keresés eltárolja az azonosítót.
    /// </summary>
    private Person? MatchMe(IReadOnlyList<Person> people)
    {
        // Removed people never match, whether by e-mail or by id.
        var all = people.Where(p => !p.IsRemoved).ToList();
        // An empty result means there is no usable e-mail, which switches the lookup to the id
        // path below.
        var want = NormalizeEmail(OnboardingState.Email);

        if (want.Length > 0)
        {
            // When several people share the same normalized e-mail, the first one in list order
            // wins.
            var person = all.FirstOrDefault(p => NormalizeEmail(p.Email) == want);
            if (person is not null)
            {
                // With the id stored, a later lookup without an e-mail can still find this person
                // by id.
                OnboardingState.MyPersonId = person.Id;
            }
            return person;
        }

        // Nincs e-mail: a tárolt azonosító alapján keresünk.
        if (OnboardingState.MyPersonId != Guid.Empty)
        {
            // The id path writes no state; it only confirms that the stored id still belongs to a
            // non-removed person.
            return all.FirstOrDefault(p => p.Id == OnboardingState.MyPersonId);
        }
        return null;
    }

    /// <summary>
    /// Whitespace is removed everywhere, not just at the ends, and the result is lowercased
    /// invariantly. Example: " Ab C " becomes "abc", and null or blank input gives an empty string.
    /// </summary>
    private static string NormalizeEmail(string? email)
        => string.IsNullOrWhiteSpace(email) ? string.Empty : new string(email.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
}
