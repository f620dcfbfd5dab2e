namespace Talvivex.Sharing;

/// <summary>The outcome of an operation: a value on success, an error on failure.</summary>
public sealed class Result<T, TError>
{
    private readonly T? _value;
    private readonly TError? _error;

    private Result(bool isSuccess, T? value, TError? error)
    {
        IsSuccess = isSuccess;
        _value = value;
        _error = error;
    }

    public static Result<T, TError> Success(T value) => new(true, value, default);

    public static Result<T, TError> Failure(TError error) => new(false, default, error);

    public bool IsSuccess { get; }

    public bool IsFailure => !IsSuccess;

    /// <summary>Throws on a failure, where there is no value to read.</summary>
    public T Value => IsSuccess ? _value! : throw new InvalidOperationException("A failed result has no value.");

    /// <summary>Throws on a success, where there is no error to read.</summary>
    public TError Error => IsSuccess ? throw new InvalidOperationException("A successful result has no error.") : _error!;
}

/// <summary>The value of an operation that succeeds with nothing to return.</summary>
public readonly record struct Unit
{
    public static Unit Value { get; } = default;
}
