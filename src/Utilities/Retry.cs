/*
 * Runs an operation again and again until it succeeds. It rethrows once the attempt limit is
 * reached, or at once when the exception's exact type is excluded. Between failures it waits
 * either a fixed interval or 2^n seconds after the nth failure. The async version also stops when
 * its token is cancelled; the sync version loops only until success or a rethrow.
 */
namespace EvveBex.IdentityBridge.Agent.Utilities;

internal static class Retry
{
    internal static async Task ExecuteAsync(RetryOptions options, Func<Task> operation, CancellationToken cancellationToken = default)
    {
        var attempts = 0;
        // If the token is already cancelled, the operation never runs and the method returns
        // without an error.
        while (!cancellationToken.IsCancellationRequested)
        {
            attempts++;
            try
            {
                await operation.Invoke().ConfigureAwait(false);
                break;
            }
            catch (Exception exploded)
            {
                // Retries counts total attempts. With the default of 5, the fifth failure is
                // rethrown, so there are at most four waits.
                if (attempts >= options.Retries) throw;
                if (options.ExcludedExceptions.Count > 0)
                {
                    foreach (var exclusion in options.ExcludedExceptions)
                    {
                        // Only an exact type match counts, so subclasses of an excluded type are
                        // still retried.
                        if (exploded.GetType() == exclusion) throw;
                    }
                }

                TimeSpan delay;
                if (options.IsExponentialBackoff)
                {
                    // Backoff ignores Interval. With the defaults the waits are 2, 4, 8 and 16
                    // seconds.
                    delay = TimeSpan.FromSeconds(Math.Pow(2, attempts));
                }
                else
                {
                    delay = options.Interval;
                }
                // Cancelling during the wait throws a cancellation exception instead of retrying.
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
        }
    }
    
    internal static void Execute(RetryOptions options, Action operation)
    {
        var attempts = 0;
        while (true)
        {
            attempts++;
            try
            {
                operation.Invoke();
                break;
            }
            catch (Exception exploded)
            {
                if (attempts >= options.Retries) throw;
                if (options.ExcludedExceptions.Count > 0)
                {
                    foreach (var exclusion in options.ExcludedExceptions)
                    {
                        if (exploded.GetType() == exclusion) throw;
                    }
                }

                TimeSpan delay;
                if (options.IsExponentialBackoff)
                {
                    delay = TimeSpan.FromSeconds(Math.Pow(2, attempts));
                }
                else
                {
                    delay = options.Interval;
                }
                
                Thread.Sleep(delay);
            }
        }
    }
}

internal class RetryOptions
{
    public List<Type> ExcludedExceptions { get; } = new();
    public int Retries { get; set; } = 5;
    public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(2);
    public bool IsExponentialBackoff { get; set; } = true;
}
