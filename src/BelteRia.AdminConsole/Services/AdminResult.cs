namespace BelteRia.AdminConsole.Services;

/// <summary>
/// The outcome of one admin operation: the service's answer, or the failure key to show instead.
/// </summary>
/// <typeparam name="T">The response the operation answers with.</typeparam>
public sealed record AdminResult<T>
    where T : class
{
    private AdminResult(T? value, AdminFailure? failure)
    {
        this.Value = value;
        this.Failure = failure;
    }

    /// <summary>Gets a value indicating whether the service answered with <typeparamref name="T"/>.</summary>
    public bool IsSuccess => this.Failure is null;

    /// <summary>Gets the answer; <see langword="null"/> on failure.</summary>
    public T? Value { get; }

    /// <summary>Gets the failure; <see langword="null"/> on success.</summary>
    public AdminFailure? Failure { get; }

    /// <summary>A successful result carrying <paramref name="value"/>.</summary>
    public static AdminResult<T> Ok(T value) => new(value, null);

    /// <summary>A failed result carrying a translatable key and the technical detail.</summary>
    public static AdminResult<T> Failed(string messageKey, string? detail) =>
        new(null, new AdminFailure { MessageKey = messageKey, Detail = detail });
}
