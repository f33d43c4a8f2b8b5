/*
 * Runs a visual search request asynchronously, returning a response and honouring cancellation.
 */
namespace Dalrenor.Media.Search;

public interface IVisualSearchService
{
    Task<VisualSearchResponse> SearchAsync(VisualSearchRequest request, CancellationToken cancellationToken = default);
}
