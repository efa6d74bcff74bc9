/*
 * Runs SAT calls through a per-endpoint circuit breaker with short retries. ExecuteAsync looks up
 * the CircuitState for its key and fails fast while that circuit is open. Once the cooldown has
 * passed it lets one trial call through; otherwise it runs the operation and retries transient
 * failures with exponential backoff and jitter. Only a call's final transient failure is counted,
 * enough of them within the window open the circuit, and any success closes it.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using SatDescargaMasiva.Domain.Exceptions;

namespace SatDescargaMasiva.Application.Services;

/// <summary>
/// Thrown without calling the endpoint. RetryAfter is the remaining cooldown, or the full Cooldown
/// when another call already holds the trial.
/// </summary>
public sealed class SatCircuitOpenException : Exception
{
    public SatCircuitOpenException(string endpointKey, TimeSpan retryAfter)
        : base("El servicio SAT está temporalmente no disponible.")
    {
        EndpointKey = endpointKey;
        RetryAfter = retryAfter;
    }

    public string EndpointKey { get; }

    public TimeSpan RetryAfter { get; }
}

/// <summary>
/// With the defaults, 3 counted failures within 60 s open a circuit for 45 s, and each call gets at
/// most one retry, so two attempts in all.
/// </summary>
public sealed class SatAvailabilityPolicyOptions
{
    public int FailureThreshold { get; init; } = 3;

    public TimeSpan FailureWindow { get; init; } = TimeSpan.FromSeconds(60);

    public TimeSpan Cooldown { get; init; } = TimeSpan.FromSeconds(45);

    public int MaxRetries { get; init; } = 1;

    public TimeSpan RetryBaseDelay { get; init; } = TimeSpan.FromMilliseconds(250);

    public TimeSpan RetryMaxDelay { get; init; } = TimeSpan.FromSeconds(1);
}

public sealed class SatAvailabilityPolicy : ISatAvailabilityPolicy
{
    private static readonly string[] KnownKeys =
    [
        SatEndpointKeys.AuthSoap,
        SatEndpointKeys.RequestSoap,
        SatEndpointKeys.VerificationSoap,
        SatEndpointKeys.PackageDownloadSoap,
        SatEndpointKeys.PortalCiec
    ];

    private readonly SatAvailabilityPolicyOptions _options;
    /// <summary>
    /// Clock, delay and random source can be replaced through the constructor. By default they use
    /// the system clock, Task.Delay and Random.Shared.
    /// </summary>
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<int, int, int> _random;
    private readonly Dictionary<string, CircuitState> _circuits = KnownKeys
        .ToDictionary(key => key, _ => new CircuitState(), StringComparer.Ordinal);

    public SatAvailabilityPolicy(
        SatAvailabilityPolicyOptions? options = null,
        Func<DateTimeOffset>? utcNow = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<int, int, int>? random = null)
    {
        _options = options ?? new SatAvailabilityPolicyOptions();
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _delay = delay ?? Task.Delay;
        _random = random ?? Random.Shared.Next;

        if (_options.FailureThreshold < 1 || _options.MaxRetries < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options));
        }
    }

    public async Task<T> ExecuteAsync<T>(
        string endpointKey,
        Func<CancellationToken, Task<T>> operation,
        bool allowTransientRetry = true,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointKey);
        ArgumentNullException.ThrowIfNull(operation);

        var circuit = GetCircuit(endpointKey);
        var trial = false;
        // State is read and the trial is claimed under the circuit's own lock, so only one call
        // can become the trial.
        lock (circuit.Sync)
        {
            var now = _utcNow();
            if (circuit.OpenUntil > now)
            {
                throw new SatCircuitOpenException(endpointKey, circuit.OpenUntil - now);
            }

            // The cooldown is over, but no success has yet reset OpenUntil to MinValue, so the
            // circuit is half-open.
            if (circuit.OpenUntil != DateTimeOffset.MinValue)
            {
                if (circuit.HalfOpenTrial)
                {
                    throw new SatCircuitOpenException(endpointKey, _options.Cooldown);
                }

                circuit.HalfOpenTrial = true;
                trial = true;
            }
        }

        try
        {
            var attempt = 0;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var result = await operation(cancellationToken).ConfigureAwait(false);
                    RecordSuccess(circuit);
                    return result;
                }
                catch (Exception exception) when (IsTransient(exception, cancellationToken) &&
                                                  allowTransientRetry &&
                                                  attempt < _options.MaxRetries)
                {
                    // Reached only for a transient failure while retry is allowed and retries
                    // remain. The loop then repeats after the delay.
                    attempt++;
                    // The base delay doubles with each attempt. With the 250 ms default, attempt 1
                    // has base 250 and jitter from 0 to 62 (the exclusive bound is 250 / 4 + 1 =
                    // 63), giving 250 to 312 ms. If more retries are configured, attempt 3 has
                    // base 1000 and is capped to 1000 ms by RetryMaxDelay.
                    var baseMilliseconds = _options.RetryBaseDelay.TotalMilliseconds * Math.Pow(2, attempt - 1);
                    var jitter = _random(0, Math.Max(1, (int)Math.Min(baseMilliseconds, 1000) / 4 + 1));
                    var delayTime = TimeSpan.FromMilliseconds(Math.Min(
                        _options.RetryMaxDelay.TotalMilliseconds,
                        baseMilliseconds + jitter));
                    await _delay(delayTime, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    // Only the final failure counts toward the circuit, so retried attempts do not
                    // open it early. A non-transient failure of the trial call ends the trial
                    // without counting; other calls leave a running trial alone.
                    if (IsTransient(exception, cancellationToken))
                    {
                        RecordTransientFailure(circuit);
                    }
                    else if (trial)
                    {
                        ResetTrial(circuit);
                    }
                    throw;
                }
            }
        }
        catch
        {
            // Runs for every exception that leaves the loop, cancellation included, so a trial
            // call never leaves HalfOpenTrial set.
            if (trial)
            {
                ResetTrial(circuit);
            }
            throw;
        }
    }

    private CircuitState GetCircuit(string key)
    {
        lock (_circuits)
        {
            if (!_circuits.TryGetValue(key, out var circuit))
            {
                throw new ArgumentException("El endpoint SAT no está registrado.", nameof(key));
            }
            return circuit;
        }
    }

    private void RecordSuccess(CircuitState circuit)
    {
        lock (circuit.Sync)
        {
            circuit.Failures = 0;
            circuit.FirstFailure = DateTimeOffset.MinValue;
            circuit.OpenUntil = DateTimeOffset.MinValue;
            circuit.HalfOpenTrial = false;
        }
    }

    private void RecordTransientFailure(CircuitState circuit)
    {
        lock (circuit.Sync)
        {
            var now = _utcNow();
            // A new window starts at the first counted failure, or when the previous window is
            // older than FailureWindow. For example, failures at 0 s and 70 s with a 60 s window
            // each count as 1, not as a total of 2.
            if (circuit.FirstFailure == DateTimeOffset.MinValue ||
                now - circuit.FirstFailure > _options.FailureWindow)
            {
                circuit.Failures = 0;
                circuit.FirstFailure = now;
            }

            circuit.Failures++;
            circuit.HalfOpenTrial = false;
            // Opening the circuit sets OpenUntil and zeroes the count. A failed trial therefore
            // reopens the circuit only once the current window's failures reach the threshold
            // again. Until then the circuit stays half-open, and the next call becomes a new
            // trial.
            if (circuit.Failures >= _options.FailureThreshold)
            {
                circuit.OpenUntil = now + _options.Cooldown;
                circuit.Failures = 0;
            }
        }
    }

    private static void ResetTrial(CircuitState circuit)
    {
        lock (circuit.Sync)
        {
            circuit.HalfOpenTrial = false;
        }
    }

    /// <summary>
    /// A cancelled token makes every failure non-transient, so a cancelled call is neither retried
    /// nor counted against the circuit.
    /// </summary>
    private static bool IsTransient(Exception exception, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is TimeoutException or SocketException)
            {
                return true;
            }

            if (current is SatHttpException { StatusCode: HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout })
            {
                return true;
            }

            // An HttpRequestException with no status code, or with 502, 503 or 504, counts as
            // transient; other statuses such as 401 do not.
            if (current is HttpRequestException { StatusCode: null or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout })
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Per-endpoint state, and every read and write of it happens under Sync. An OpenUntil of
    /// MinValue means closed. Any other value means open until that time and half-open after it.
    /// </summary>
    private sealed class CircuitState
    {
        public object Sync { get; } = new();

        public int Failures { get; set; }

        public DateTimeOffset FirstFailure { get; set; }

        public DateTimeOffset OpenUntil { get; set; }

        public bool HalfOpenTrial { get; set; }
    }
}
