/*
 * Keeps the congregation repository it is constructed with.
 */
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Scheduling;

public sealed class SwapRequestService
{
    private ICongregationRepository _repository;

    public SwapRequestService(ICongregationRepository repository)
    {
        // Rejects a null repository at once with ArgumentNullException, so construction fails
        // early.
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }
}
