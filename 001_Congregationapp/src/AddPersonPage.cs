using Congregation.App.Storage;

namespace Congregation.App;

/// <summary>The "+" of the people list (route AddPersonPage): the person editor page for a new person.</summary>
public sealed class AddPersonPage(CongregationRepositoryProvider repositoryProvider) : PersonDetailPage(repositoryProvider);
