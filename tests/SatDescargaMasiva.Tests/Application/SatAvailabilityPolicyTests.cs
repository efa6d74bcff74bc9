/*
 * Exercises SatAvailabilityPolicy.ExecuteAsync, which runs an SAT call under a circuit breaker
 * kept per endpoint, with one retry for transient failures. The policy takes its clock, its delay
 * and its jitter as delegates. Each test therefore moves _now by hand and records the backoff in
 * _delays instead of sleeping. Run counts attempts in _calls, which the assertions use to tell
 * retries apart from refused calls.
 */
using System.Net;
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Domain.Exceptions;

namespace SatDescargaMasiva.Tests.Application;

public class SatAvailabilityPolicyTests
{
    /// <summary>
    /// An endpoint key the policy knows. An unknown key is refused, as the last test shows.
    /// </summary>
    private const string Key = "sat-request-soap";
    private DateTimeOffset _now = new(2026, 1, 15, 12, 0, 0, TimeSpan.Zero);
    private readonly List<TimeSpan> _delays = [];
    private int _calls;

    // The clock and the backoff delay are injected, so no test waits.
    private SatAvailabilityPolicy NewPolicy() => new(
        utcNow: () => _now,
        delay: (d, _) => { _delays.Add(d); return Task.CompletedTask; },
        random: (min, _) => min);

    private Task<int> Run(SatAvailabilityPolicy policy, Exception? failure) =>
        policy.ExecuteAsync(Key, _ => { _calls++; return failure is null ? Task.FromResult(1) : Task.FromException<int>(failure); });

    [Fact]
    public async Task A_transient_failure_is_retried_once_after_the_base_delay()
    {
        var policy = NewPolicy();

        var result = await policy.ExecuteAsync(Key, _ => ++_calls == 1
            ? Task.FromException<int>(new SatHttpException(HttpStatusCode.ServiceUnavailable))
            : Task.FromResult(42));

        Assert.Equal((42, 2), (result, _calls));
        Assert.Equal([TimeSpan.FromMilliseconds(250)], _delays);
    }

    [Fact]
    public async Task Non_transient_failures_and_disabled_retry_run_once()
    {
        var policy = NewPolicy();

        await Assert.ThrowsAsync<InvalidOperationException>(() => Run(policy, new InvalidOperationException()));
        await Assert.ThrowsAsync<TimeoutException>(() => policy.ExecuteAsync<int>(Key,
            _ => { _calls++; throw new TimeoutException(); }, allowTransientRetry: false));

        // One attempt each: the business error is not transient, and the timeout had retry turned
        // off.
        Assert.Equal(2, _calls);
        Assert.Empty(_delays);
    }

    [Fact]
    public async Task Circuit_opens_after_three_failed_calls_and_a_trial_after_cooldown_closes_it()
    {
        var policy = NewPolicy();
        for (var i = 0; i < 3; i++)
            await Assert.ThrowsAsync<TimeoutException>(() => Run(policy, new TimeoutException()));
        // Each of the three calls fails twice, once plus its retry. The third failed call opens
        // the circuit.
        Assert.Equal(6, _calls); // each call retried once

        _now += TimeSpan.FromSeconds(5);
        // While the circuit is open the call is refused before the operation runs, so _calls stays
        // at 6.
        var open = await Assert.ThrowsAsync<SatCircuitOpenException>(() => Run(policy, null));
        // RetryAfter is 40 s with 5 s already gone, which puts the reopening 45 s after the
        // failures.
        Assert.Equal((Key, TimeSpan.FromSeconds(40), 6), (open.EndpointKey, open.RetryAfter, _calls));
        // Each endpoint has its own circuit.
        Assert.Equal(1, await policy.ExecuteAsync("sat-auth-soap", _ => Task.FromResult(1)));

        _now += TimeSpan.FromSeconds(41);
        // At 46 s the trial call succeeds and closes the circuit, so the next call also goes
        // through.
        Assert.Equal(1, await Run(policy, null));
        Assert.Equal(1, await Run(policy, null));
    }

    [Fact]
    public async Task Failures_outside_the_window_do_not_add_up()
    {
        var policy = NewPolicy();
        for (var i = 0; i < 3; i++)
        {
            await Assert.ThrowsAsync<TimeoutException>(() => Run(policy, new TimeoutException()));
            // With 31 s between them, the three failed calls never count together, so the circuit
            // stays closed.
            _now += TimeSpan.FromSeconds(31);
        }

        Assert.Equal(1, await Run(policy, null));
        // An unknown endpoint key gives an ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => policy.ExecuteAsync("otro", _ => Task.FromResult(1)));
    }
}
