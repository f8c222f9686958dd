namespace Congregation.Core.Storage;

public sealed partial class SqliteCongregationRepository : ICongregationRepository, IAsyncDisposable
{
}
