/*
 * Contract that runs an operation against a named SAT endpoint, passing it the token and
 * optionally retrying transient failures.
 */
namespace SatDescargaMasiva.Application.Services;

public interface ISatAvailabilityPolicy
{
    Task<T> ExecuteAsync<T>(
        string endpointKey,
        Func<CancellationToken, Task<T>> operation,
        bool allowTransientRetry = true,
        CancellationToken cancellationToken = default);
}
