/*
 * Computes the requeue delay for a retried NSQ message: the base delay doubled for each attempt
 * after the first, never more than the maximum.
 */
namespace VelnoFen.Worker.Policies;

public static class NsqEventRetryPolicy
{
    public static TimeSpan ExponentialBackoff(int attempt, int baseSeconds, int maxSeconds)
    {
        var seconds = baseSeconds * Math.Pow(2, attempt - 1);
        return TimeSpan.FromSeconds(Math.Min(seconds, maxSeconds));
    }
}
