/*
 * Records a message that failed processing: its source topic and channel, when and after how many
 * attempts it failed, the error details, and its original body.
 */
namespace VelnoFen.Worker.Contracts;

public record DeadLetterEnvelopeDto
{
    public string  SourceTopic    { get; init; } = null!;
    public string  SourceChannel  { get; init; } = null!;
    public DateTime FailedAtUtc   { get; init; }
    public int     Attempts       { get; init; }
    public string  ErrorType      { get; init; } = null!;
    public string  ErrorMessage   { get; init; } = null!;
    public string? StackTrace     { get; init; }
    public string  OriginalBody   { get; init; } = null!;
}
