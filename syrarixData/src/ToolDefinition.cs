/*
 * AiToolAttribute marks methods with a description. ToolDefinition and FunctionDefinition describe
 * a tool entry whose type defaults to "function" and whose parameters default to an empty object,
 * so an unfilled entry has no null members.
 */
using System;

namespace syrarix.Data;

[AttributeUsage(AttributeTargets.Method, Inherited = true)]
public sealed class AiToolAttribute : Attribute
{
	public AiToolAttribute(string description) => Description = description;

	public string Description { get; }
}

public sealed class ToolDefinition
{
	public string type { get; set; } = "function";
	public FunctionDefinition function { get; set; } = new();
}

public sealed class FunctionDefinition
{
	public string name { get; set; } = string.Empty;
	public string description { get; set; } = string.Empty;
	public object parameters { get; set; } = new { };
}
