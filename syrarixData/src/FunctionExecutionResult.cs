/*
 * Result of running a function: success flag, result text, and Cancelled set through an
 * initializer.
 */
namespace syrarix.Data;

public sealed record FunctionExecutionResult(bool Success, string Result)
{
	public bool Cancelled { get; init; }
}
