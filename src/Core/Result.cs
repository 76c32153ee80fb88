namespace SaveBackups.Core;

/// <summary>An outcome: a value or a categorized Failed(why), never a bare bool.</summary>
public abstract record Result<T>
{
    /// <summary>
    /// Success case carrying the outcome's value; callers pattern-match Done or Failed.
    /// </summary>
    public sealed record Done(T Value) : Result<T>;
    public sealed record Failed(string Why) : Result<T>;

    /// <summary>
    /// Private constructor means only the nested Done and Failed can derive, so matches cover every
    /// case.
    /// </summary>
    private Result() { }                  // 外部からの継承を禁止
}

public static class Result
{
    public static Result<T> Done<T>(T value) => new Result<T>.Done(value);
    public static Result<T> Failed<T>(string why) => new Result<T>.Failed(why);
}

/// <summary>"No meaningful value" marker for void-like Results.</summary>
public readonly record struct Unit;
