/*
 * Turns the public binding properties and tool-marked methods of a settings object into
 * function-calling tool definitions, and keeps a name-to-handler table so that a later Execute
 * call can apply JSON arguments to the right binding. Reflect reads one instance to build the
 * schemas and register the handlers. Each handler re-reads the target through the supplied
 * provider at call time, so descriptions are a snapshot while writes go to the current object.
 * Describe builds comparable schemas from a Type alone and registers nothing. Color and gradient
 * tools take their allowed preset names from scopes chosen by prefix and property name. The
 * remaining helpers produce state readouts, a persistence dictionary and the human-readable text
 * used in descriptions and results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using syrarix.Data;

namespace syrarix.Core.AI
{
    /// <summary>
    /// Uses reflection to automatically extract tools from a settings binding tree.
    /// </summary>
    public sealed class BindingToolReflector
    {
        /// <summary>
        /// Maps each registered tool name to a handler that takes the raw JSON argument string and
        /// returns a result message. Lookups ignore case. Every Reflect and RegisterCustomTool call
        /// writes into this one table, so registering a name that already exists, in any casing,
        /// replaces the earlier handler. Execute is the only reader.
        /// </summary>
        private readonly Dictionary<string, Func<string, string>> _toolRegistry =
            new Dictionary<string, Func<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Scans a settings object for NumericalBinding, BooleanBinding, ColorBinding, and GradientBinding properties, and generates tool set functions for them.
        /// </summary>
        public List<ToolDefinition> Reflect(object target)
        {
            // A null prefix leaves tool names unprefixed, e.g. property Opacity becomes
            // set_opacity.
            return Reflect(target, prefix: null);
        }

        /// <summary>
        /// Scans a settings object for NumericalBinding, BooleanBinding, ColorBinding, and GradientBinding properties, and generates prefixed tool set functions.
        /// A null or empty prefix preserves the historic flat tool names.
        /// </summary>
        public List<ToolDefinition> Reflect(object target, string prefix)
        {
            // Checked here so a null instance is reported as an ArgumentNullException on target,
            // rather than as the provider-returned-null error raised by the next overload.
            ArgumentNullException.ThrowIfNull(target);
            // Wraps the fixed instance in a provider, so every handler registered by this call
            // writes to this same object.
            return Reflect(() => target, prefix);
        }

        /// <summary>
        /// Scans, registers, and describes tools against the target returned by
        /// <paramref name="getTarget"/>. Execution resolves the provider at call
        /// time, so callers may return a transient adapter over live state.
        /// </summary>
        public List<ToolDefinition> Reflect(Func<object> getTarget, string? prefix)
        {
            ArgumentNullException.ThrowIfNull(getTarget);

            var tools = new List<ToolDefinition>();
            // The provider is called once here, to find the type and read the bindings used in
            // descriptions. Handlers call it again on every execution.
            var initialTarget = getTarget()
                ?? throw new ArgumentException("Target provider returned null.", nameof(getTarget));
            // Properties are scanned on the runtime type of this first target. GetLiveBinding
            // later rejects any target that is not an instance of the property's declaring type.
            var type = initialTarget.GetType();
            // A blank or whitespace prefix gives no namespace. Otherwise prefix sunlight and
            // property ShadowColor give the tool name sunlight_set_shadowcolor.
            var namespacePrefix = string.IsNullOrWhiteSpace(prefix) ? string.Empty : prefix + "_";

            // Collects numeric properties whose names map to a date/time key, compared ignoring
            // case. A later property mapping to the same key replaces the earlier one.
            var dateParameters = new Dictionary<string, (PropertyInfo Property, NumericalBinding Binding)>(StringComparer.OrdinalIgnoreCase);

            // Each property matches at most one branch, tested in the order numeric, boolean,
            // color, gradient. Properties of any other type produce nothing.
            foreach (var prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (typeof(NumericalBinding).IsAssignableFrom(prop.PropertyType))
                {
                    var binding = (NumericalBinding?)prop.GetValue(initialTarget);
                    // A property whose binding is null on the initial target gets neither a tool
                    // nor a handler, even if a later target would hold one.
                    if (binding is null) continue;

                    string toolName = namespacePrefix + "set_" + SanitizeName(prop.Name);

                    // The whole argument object is deserialized as string-to-double, so any member
                    // that is not a JSON number makes deserialization throw. A missing value key
                    // raises the ArgumentException below. Example: {"value": 42} assigns 42 to
                    // CurrentValue.
                    _toolRegistry[toolName] = (jsonArgs) =>
                    {
                        var args = JsonSerializer.Deserialize<Dictionary<string, double>>(jsonArgs);
                        if (args is null || !args.TryGetValue("value", out double val))
                            throw new ArgumentException(toolName + " requires a numeric value argument.");

                        // The binding is fetched again on every call, so the write goes to
                        // whatever object the provider currently returns, not to the instance
                        // scanned above.
                        var liveBinding = GetLiveBinding<NumericalBinding>(getTarget, prop, toolName);
                        liveBinding.CurrentValue = val;
                        // The result reads CurrentValue back after the assignment, so the message
                        // reports the value the binding actually holds.
                        return FormatNumericToolResult(prop.Name, liveBinding, val);
                    };

                    // The range text is taken from the initial binding when Reflect runs. Later
                    // changes to the live binding's limits don't reach this description.
                    tools.Add(new ToolDefinition
                    {
                        function = new FunctionDefinition
                        {
                            name = toolName,
                            description = $"Sets the {binding.Name ?? prop.Name}. Range: {binding.MinValue} to {binding.MaxValue}.",
                            parameters = new
                            {
                                type = "object",
                                properties = new { value = new { type = "number", description = $"The value to set (between {binding.MinValue} and {binding.MaxValue})." } },
                                required = new[] { "value" }
                            }
                        }
                    });

                    // Numeric properties that also look like date fields are remembered for the
                    // combined set_date tool built after the loop.
                    string? dateKey = TryGetDateParamKey(prop.Name);
                    if (dateKey != null)
                        dateParameters[dateKey] = (prop, binding);
                }
                else if (typeof(BooleanBinding).IsAssignableFrom(prop.PropertyType))
                {
                    var binding = (BooleanBinding?)prop.GetValue(initialTarget);
                    if (binding is null) continue;

                    string toolName = namespacePrefix + "set_" + SanitizeName(prop.Name);

                    _toolRegistry[toolName] = (jsonArgs) =>
                    {
                        // Same pattern as the numeric handler, but the key is state and every
                        // member must be a JSON boolean.
                        var args = JsonSerializer.Deserialize<Dictionary<string, bool>>(jsonArgs);
                        if (args is null || !args.TryGetValue("state", out bool val))
                            throw new ArgumentException(toolName + " requires a boolean state argument.");

                        var liveBinding = GetLiveBinding<BooleanBinding>(getTarget, prop, toolName);
                        liveBinding.Active = val;
                        return $"Applied {HumanizeIdentifier(prop.Name)} = {(liveBinding.Active ? "true" : "false")}.";
                    };

                    tools.Add(new ToolDefinition
                    {
                        function = new FunctionDefinition
                        {
                            name = toolName,
                            description = DescribeBooleanBinding(prefix, prop.Name, HumanizeIdentifier(prop.Name)),
                            parameters = new
                            {
                                type = "object",
                                properties = new { state = new { type = "boolean", description = "True to turn on/activate, false to turn off/deactivate." } },
                                required = new[] { "state" }
                            }
                        }
                    });
                }
                else if (typeof(ColorBinding).IsAssignableFrom(prop.PropertyType))
                {
                    var binding = (ColorBinding?)prop.GetValue(initialTarget);
                    if (binding is null) continue;

                    // The preset scope depends on prefix and property name and is computed once.
                    // The handler, the schema enum and the description all share it.
                    var presetScope = GetColorPresetScope(prefix, prop.Name);
                    string presetList = FormatColorPresetList(presetScope);
                    // Describes the initial color, naming a preset when one has exactly the same
                    // ARGB value.
                    string defaultDesc = FormatColorDefault(binding.Color, presetScope);
                    string toolName = namespacePrefix + "set_" + SanitizeName(prop.Name);

                    _toolRegistry[toolName] = (jsonArgs) =>
                    {
                        // Blank arguments are treated as an empty object, so the missing-argument
                        // error below is raised instead of a JSON parse failure.
                        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(jsonArgs) ? "{}" : jsonArgs);
                        var root = doc.RootElement;
                        // preset and name are aliases, as are color and hex. The first of each
                        // pair that is present as a string wins, and non-string members count as
                        // absent.
                        string? presetArg = ReadString(root, "preset", "name");
                        string? colorArg = ReadString(root, "color", "hex");

                        // The preset lookup uses the preset argument, or the color argument when
                        // no preset was given. A color value that normalizes to a preset name,
                        // ignoring case, spaces and punctuation, therefore selects that preset.
                        // When a preset was given but doesn't match, the color argument is not
                        // tried as a preset.
                        var preset = FindColorPreset(presetArg ?? colorArg, presetScope);
                        if (preset != null)
                        {
                            var liveBinding = GetLiveBinding<ColorBinding>(getTarget, prop, toolName);
                            liveBinding.Color = preset.Value.Color;
                            return $"Applied {HumanizeIdentifier(prop.Name)} preset {preset.Value.Name} = {FormatColor(liveBinding.Color)}.";
                        }

                        // With no color argument, an unmatched preset value is retried as a color.
                        // Example: {"preset": "RoyalBlue"} matches no preset and falls through to
                        // ParseColor.
                        colorArg ??= presetArg;
                        if (string.IsNullOrWhiteSpace(colorArg))
                            throw new ArgumentException(toolName + " requires a preset or color argument. Available presets: " + presetList + ".");

                        var color = ParseColor(colorArg);
                        // ParseColor reports failure with Color.Empty rather than throwing, hence
                        // the IsEmpty test.
                        if (color.IsEmpty)
                            throw new ArgumentException($"Unknown color or preset '{colorArg}'. Available presets: {presetList}. You can also use a known .NET color name such as RoyalBlue or a hex color like #4169E1.");

                        var liveColor = GetLiveBinding<ColorBinding>(getTarget, prop, toolName);
                        liveColor.Color = color;
                        return $"Applied {HumanizeIdentifier(prop.Name)} = {FormatColor(liveColor.Color)}.";
                    };

                    // Both fields are optional in the schema, and the handler enforces that at
                    // least one is present. @enum escapes the C# keyword so the serialized member
                    // is enum, which limits preset to the scope's names.
                    tools.Add(new ToolDefinition
                    {
                        function = new FunctionDefinition
                        {
                            name = toolName,
                            description = $"Sets the color for {HumanizeIdentifier(prop.Name)}. Default/current: {defaultDesc}. Prefer the preset field for qualitative requests such as muted, less saturated, diagrammatic, green, blue, grey, warm, or calm colors. Presets: {presetList}. Use color only when the user gives an exact known color name or hex code.",
                            parameters = new
                            {
                                type = "object",
                                properties = new
                                {
                                    preset = new
                                    {
                                        type = "string",
                                        @enum = presetScope.Names,
                                        description = "Exact color preset name from the tool description.",
                                    },
                                    color = new { type = "string", description = $"Exact color name (for example Red, Gold, SlateGray) or hex code (#RRGGBB or #AARRGGBB). Prefer preset for subjective color requests." }
                                },
                                required = Array.Empty<string>()
                            }
                        }
                    });
                }
                else if (typeof(GradientBinding).IsAssignableFrom(prop.PropertyType))
                {
                    var binding = (GradientBinding?)prop.GetValue(initialTarget);
                    if (binding is null) continue;

                    // Gradient tools get a _preset suffix and take a preset name rather than raw
                    // stops, e.g. property Gradient gives set_gradient_preset.
                    string toolName = namespacePrefix + $"set_{SanitizeName(prop.Name)}_preset";
                    var presetScope = GetGradientPresetScope(prefix, prop.Name);

                    _toolRegistry[toolName] = (jsonArgs) =>
                    {
                        // Every argument member must be a JSON string for this deserialization to
                        // succeed. The name key is required and must be non-blank.
                        var args = JsonSerializer.Deserialize<Dictionary<string, string>>(jsonArgs);
                        if (args is null || !args.TryGetValue("name", out var name) || string.IsNullOrWhiteSpace(name))
                            throw new ArgumentException(toolName + " requires a preset name argument.");

                        // Gradient names match after trimming and ignoring case only. Unlike color
                        // presets, spaces and punctuation must match exactly.
                        var preset = FindGradientPreset(name, presetScope);
                        if (preset is null)
                        {
                            var availableList = string.Join(", ", presetScope.Names);
                            throw new ArgumentException($"Unknown gradient preset '{name}'. Available presets: {availableList}.");
                        }

                        // A new binding is built from the preset's stops, name, stepping and value
                        // range, then copied into the live binding. The object held by the target
                        // property is updated in place rather than replaced.
                        var next = new GradientBinding(preset.Value.Stops, preset.Value.Name, preset.Value.Stepped);
                        next.MinValue.CurrentValue = preset.Value.Min;
                        next.MaxValue.CurrentValue = preset.Value.Max;
                        var liveBinding = GetLiveBinding<GradientBinding>(getTarget, prop, toolName);
                        liveBinding.CopyFrom(next);
                        return $"Applied {HumanizeIdentifier(prop.Name)} preset = {liveBinding.Name}.";
                    };

                    string presetList = FormatGradientPresetList(presetScope);
                    // The default is the first preset in scope order whose stops and stepping
                    // equal the initial binding's. When none matches, the description leaves out
                    // the default and reset hints.
                    string? defaultPresetName = FindMatchingGradientPresetName(binding, presetScope);
                    string defaultPresetText = string.IsNullOrWhiteSpace(defaultPresetName)
                        ? string.Empty
                        : $" Default: {defaultPresetName}. If the user asks to go back to default, use name={defaultPresetName}.";

                    tools.Add(new ToolDefinition
                    {
                        function = new FunctionDefinition
                        {
                            name = toolName,
                            description = $"Applies a named gradient preset to {HumanizeIdentifier(prop.Name)}.{defaultPresetText} Presets: {presetList}.",
                            parameters = new
                            {
                                type = "object",
                                properties = new
                                {
                                    name = new
                                    {
                                        type = "string",
                                        @enum = presetScope.Names,
                                        description = string.IsNullOrWhiteSpace(defaultPresetName)
                                            ? "Exact gradient preset name from the tool description."
                                            : $"Exact gradient preset name from the tool description. Use {defaultPresetName} for default/reset."
                                    }
                                },
                                required = new[] { "name" }
                            }
                        }
                    });
                }
            }

            // The combined tool is offered only when at least two distinct date keys were found. A
            // single date field is served by its own set_ tool. Example: StartMonth and EndMonth
            // give start_month and end_month, so set_date is added.
            if (dateParameters.Count > 1)
            {
                string dateToolName = namespacePrefix + "set_date";
                // The closure gets its own copy of the collected entries.
                Dictionary<string, (PropertyInfo Property, NumericalBinding Binding)> capturedBindings =
                    new Dictionary<string, (PropertyInfo Property, NumericalBinding Binding)>(
                        dateParameters,
                        StringComparer.OrdinalIgnoreCase);

                _toolRegistry[dateToolName] = (jsonArgs) =>
                {
                    // Any subset of keys may be sent. TryGetProperty matches keys
                    // case-sensitively, so callers must use the lowercase keys, and members that
                    // are absent or not numbers are skipped. Example: {"start_month": 3,
                    // "end_month": "x"} changes only start_month.
                    using var doc = JsonDocument.Parse(jsonArgs);
                    var changes = new List<string>();

                    foreach (var kvp in capturedBindings)
                    {
                        if (doc.RootElement.TryGetProperty(kvp.Key, out var val) &&
                            val.ValueKind == JsonValueKind.Number)
                        {
                            double dbl = val.GetDouble();
                            // Each field gets its own live lookup. If one lookup throws, fields
                            // handled earlier in the loop keep their new values.
                            var liveBinding = GetLiveBinding<NumericalBinding>(getTarget, kvp.Value.Property, dateToolName);
                            liveBinding.CurrentValue = dbl;
                            changes.Add(FormatNumericToolResult(kvp.Value.Property.Name, liveBinding, dbl));
                        }
                    }

                    // One message per changed field, joined with spaces, or a fixed note when
                    // nothing matched.
                    return changes.Count > 0 ? string.Join(" ", changes) : "No date/time fields were changed.";
                };

                var dateProps = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                List<string> bindingsList = new List<string>();
                foreach (var kvp in capturedBindings)
                {
                    // The schema and description both show ranges from the initial bindings, and
                    // each field's label prefers the binding's display name.
                    dateProps[kvp.Key] = new { type = "number", description = $"{kvp.Value.Binding.Name ?? kvp.Key} ({kvp.Value.Binding.MinValue}-{kvp.Value.Binding.MaxValue})" };
                    bindingsList.Add($"{kvp.Key} ({kvp.Value.Binding.MinValue}-{kvp.Value.Binding.MaxValue})");
                }

                tools.Add(new ToolDefinition
                {
                    function = new FunctionDefinition
                    {
                        name = dateToolName,
                        description = "Sets multiple date and time fields in one call. Prefer this over separate month/day/hour calls when changing more than one field. Available fields: " + string.Join(", ", bindingsList) + ".",
                        parameters = new
                        {
                            type = "object",
                            properties = dateProps,
                            required = Array.Empty<string>()
                        }
                    }
                });
            }

            // Here only public instance methods carrying AiToolAttribute become tools. They are
            // named from the lowercased method name, without a set_ prefix.
            foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                var toolAttr = method.GetCustomAttribute<AiToolAttribute>();
                if (toolAttr is null) continue;

                string toolName = namespacePrefix + SanitizeName(method.Name);

                // Arguments are ignored. The method is invoked with no parameters on a freshly
                // resolved target, and an exception it throws reaches the caller wrapped by
                // MethodInfo.Invoke in a TargetInvocationException.
                _toolRegistry[toolName] = (_) =>
                {
                    method.Invoke(getTarget(), null);
                    return "Executed " + HumanizeIdentifier(method.Name) + " successfully.";
                };

                tools.Add(new ToolDefinition
                {
                    function = new FunctionDefinition
                    {
                        name = toolName,
                        description = toolAttr.Description,
                        parameters = new
                        {
                            type = "object",
                            properties = new { },
                            required = Array.Empty<string>()
                        }
                    }
                });
            }

            return tools;
        }

        /// <summary>
        /// Builds the numeric result message, preferring the binding's display name over the
        /// humanized property name. If the binding holds 100 after a request of 150, with limits 0
        /// and 100, the message reads: Requested label = 150; applied 100 because the allowed range
        /// is 0 to 100. Otherwise it reads: Applied label = value.
        /// </summary>
        private static string FormatNumericToolResult(string propertyName, NumericalBinding binding, double requested)
        {
            string label = binding.Name ?? HumanizeIdentifier(propertyName);
            string current = FormatNumber(binding.CurrentValue);
            string requestedText = FormatNumber(requested);

            if (!NearlyEqual(requested, binding.CurrentValue))
            {
                return $"Requested {label} = {requestedText}; applied {current} because the allowed range is {FormatNumber(binding.MinValue)} to {FormatNumber(binding.MaxValue)}.";
            }

            return $"Applied {label} = {current}.";
        }

        /// <summary>
        /// Absolute tolerance, so values that differ only by floating-point noise count as applied
        /// as requested.
        /// </summary>
        private static bool NearlyEqual(double left, double right) => Math.Abs(left - right) <= 1e-9;

        /// <summary>
        /// Up to three decimals with trailing zeros dropped, in invariant culture: 3.14159 gives
        /// 3.142 and 5.0 gives 5.
        /// </summary>
        private static string FormatNumber(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns the first listed member that exists and holds a JSON string, or null. A member
        /// that is present but not a string is skipped as if absent.
        /// </summary>
        private static string? ReadString(JsonElement element, params string[] propertyNames)
        {
            foreach (string propertyName in propertyNames)
            {
                if (element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String)
                    return value.GetString();
            }
            return null;
        }

        /// <summary>
        /// Resolves a binding for one execution. It calls the provider and requires an instance of
        /// the type that declares the property, because the PropertyInfo came from the initial
        /// target's type. It also requires the property to hold a binding of the expected type.
        /// Each failure throws InvalidOperationException naming the tool, so callers never receive
        /// null.
        /// </summary>
        private static TBinding GetLiveBinding<TBinding>(Func<object> getTarget, PropertyInfo property, string toolName)
            where TBinding : class
        {
            var target = getTarget()
                ?? throw new InvalidOperationException($"Cannot execute AI tool '{toolName}' because the current target is unavailable.");

            if (property.DeclaringType is null || !property.DeclaringType.IsInstanceOfType(target))
            {
                throw new InvalidOperationException(
                    $"Cannot execute AI tool '{toolName}' because the active target is not a {property.DeclaringType?.Name ?? "matching type"}.");
            }

            if (property.GetValue(target) is not TBinding binding)
            {
                throw new InvalidOperationException(
                    $"Cannot execute AI tool '{toolName}' because binding '{property.Name}' is unavailable.");
            }

            return binding;
        }

        /// <summary>
        /// Describes numerical/boolean/action tools by type metadata only. This is the non-instance
        /// counterpart to <see cref="Reflect(object, string)"/>: docs/schema inspection should not
        /// default-construct binding trees or information-retrieval adapters just to enumerate tools.
        /// </summary>
        public List<ToolDefinition> Describe(Type type, string? prefix)
        {
            ArgumentNullException.ThrowIfNull(type);

            var tools = new List<ToolDefinition>();
            // Same prefix rule as Reflect, so both produce identical tool names for the same type
            // and prefix.
            var namespacePrefix = string.IsNullOrWhiteSpace(prefix) ? string.Empty : prefix + "_";
            // Only keys are needed here, since with no instance there are no display names or
            // ranges to show.
            var dateKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var friendlyName = HumanizeIdentifier(prop.Name);
                if (typeof(NumericalBinding).IsAssignableFrom(prop.PropertyType))
                {
                    // Without an instance, the description carries no range or display name, only
                    // the humanized property name.
                    tools.Add(new ToolDefinition
                    {
                        function = new FunctionDefinition
                        {
                            name = namespacePrefix + "set_" + SanitizeName(prop.Name),
                            description = "Sets " + friendlyName + ".",
                            parameters = new
                            {
                                type = "object",
                                properties = new
                                {
                                    value = new
                                    {
                                        type = "number",
                                        description = "The numeric value for " + friendlyName + "."
                                    }
                                },
                                required = new[] { "value" }
                            }
                        }
                    });

                    var dateKey = TryGetDateParamKey(prop.Name);
                    if (dateKey != null)
                        dateKeys.Add(dateKey);
                }
                else if (typeof(BooleanBinding).IsAssignableFrom(prop.PropertyType))
                {
                    var description = DescribeBooleanBinding(prefix, prop.Name, friendlyName);
                    tools.Add(new ToolDefinition
                    {
                        function = new FunctionDefinition
                        {
                            name = namespacePrefix + "set_" + SanitizeName(prop.Name),
                            description = description,
                            parameters = new
                            {
                                type = "object",
                                properties = new
                                {
                                    state = new
                                    {
                                        type = "boolean",
                                        description = "True to turn on/activate " + friendlyName + ", false to turn off/deactivate it."
                                    }
                                },
                                required = new[] { "state" }
                            }
                        }
                    });
                }
                else if (typeof(ColorBinding).IsAssignableFrom(prop.PropertyType))
                {
                    var presetScope = GetColorPresetScope(prefix, prop.Name);
                    var presetList = FormatColorPresetList(presetScope);
                    // With no instance to read, the default comes from a fixed per-feature table.
                    // Properties missing from it are described as the current project value.
                    var defaultDescription = TryGetDefaultColorDescription(prefix, prop.Name, presetScope) ?? "current project value";
                    tools.Add(new ToolDefinition
                    {
                        function = new FunctionDefinition
                        {
                            name = namespacePrefix + "set_" + SanitizeName(prop.Name),
                            description = $"Sets the color for {friendlyName}. Default/current: {defaultDescription}. Prefer preset for qualitative color requests. Presets: {presetList}.",
                            parameters = new
                            {
                                type = "object",
                                properties = new
                                {
                                    preset = new
                                    {
                                        type = "string",
                                        @enum = presetScope.Names,
                                        description = "Exact color preset name from the tool description.",
                                    },
                                    color = new
                                    {
                                        type = "string",
                                        description = "Exact color name or hex code for " + friendlyName + ".",
                                    }
                                },
                                required = Array.Empty<string>()
                            }
                        }
                    });
                }
                else if (typeof(GradientBinding).IsAssignableFrom(prop.PropertyType))
                {
                    var presetScope = GetGradientPresetScope(prefix, prop.Name);
                    var presetList = FormatGradientPresetList(presetScope);
                    // The default preset is found by building the feature's default gradient and
                    // matching it against the scope, as Reflect does with the live binding.
                    var defaultPresetName = TryGetDefaultGradientPresetName(prefix, prop.Name, presetScope);
                    var defaultPresetText = string.IsNullOrWhiteSpace(defaultPresetName)
                        ? string.Empty
                        : $" Default: {defaultPresetName}. If the user asks to go back to default, use name={defaultPresetName}.";
                    tools.Add(new ToolDefinition
                    {
                        function = new FunctionDefinition
                        {
                            name = namespacePrefix + "set_" + SanitizeName(prop.Name) + "_preset",
                            description = $"Applies a named gradient preset to {friendlyName}.{defaultPresetText} Presets: {presetList}.",
                            parameters = new
                            {
                                type = "object",
                                properties = new
                                {
                                    name = new
                                    {
                                        type = "string",
                                        @enum = presetScope.Names,
                                        description = string.IsNullOrWhiteSpace(defaultPresetName)
                                            ? "Exact gradient preset name for " + friendlyName + " from the tool description."
                                            : $"Exact gradient preset name for {friendlyName} from the tool description. Use {defaultPresetName} for default/reset.",
                                    }
                                },
                                required = new[] { "name" }
                            }
                        }
                    });
                }
            }

            // Same two-key threshold as Reflect.
            if (dateKeys.Count > 1)
            {
                var dateProps = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                // Keys are sorted so the schema order doesn't depend on property declaration
                // order.
                foreach (var key in dateKeys.OrderBy(key => key))
                {
                    dateProps[key] = new
                    {
                        type = "number",
                        description = "Optional value for " + HumanizeIdentifier(key) + "."
                    };
                }

                tools.Add(new ToolDefinition
                {
                    function = new FunctionDefinition
                    {
                        name = namespacePrefix + "set_date",
                        description = "Sets multiple date and time fields in one call. Prefer this over separate date setters.",
                        parameters = new
                        {
                            type = "object",
                            properties = dateProps,
                            required = Array.Empty<string>()
                        }
                    }
                });
            }

            // Unlike Reflect, which needs AiToolAttribute, this selects every public parameterless
            // instance method that is not a property or event accessor (IsSpecialName), and
            // DescribeMethod supplies its text.
            var methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(method => method.GetParameters().Length == 0)
                .Where(method => !method.IsSpecialName);

            foreach (var method in methods)
            {
                var description = DescribeMethod(method);
                if (string.IsNullOrWhiteSpace(description))
                    continue;

                tools.Add(new ToolDefinition
                {
                    function = new FunctionDefinition
                    {
                        name = namespacePrefix + SanitizeName(method.Name),
                        description = description,
                        parameters = new
                        {
                            type = "object",
                            properties = new { },
                            required = Array.Empty<string>()
                        }
                    }
                });
            }

            // Duplicate names, compared ignoring case, keep their first entry, so properties win
            // over methods. The list is then sorted by name so the output order is stable.
            return tools
                .GroupBy(tool => tool.function.name, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(tool => tool.function.name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Adapts a handler with no result to the string-returning form by returning a fixed
        /// success message.
        /// </summary>
        public ToolDefinition RegisterCustomTool(string name, string description, object parameterSchema, Action<string> handler)
        {
            ArgumentNullException.ThrowIfNull(handler);
            return RegisterCustomTool(name, description, parameterSchema, (jsonArgs) =>
            {
                handler(jsonArgs);
                return "Executed successfully.";
            });
        }

        /// <summary>
        /// Stores the handler under the given name, replacing any tool of that name regardless of
        /// case. The returned definition passes parameterSchema through unchanged.
        /// </summary>
        public ToolDefinition RegisterCustomTool(string name, string description, object parameterSchema, Func<string, string> handler)
        {
            _toolRegistry[name] = handler;
            return new ToolDefinition
            {
                function = new FunctionDefinition
                {
                    name = name,
                    description = description,
                    parameters = parameterSchema
                }
            };
        }

        /// <summary>
        /// Executes a tool by name with the provided JSON arguments.
        /// </summary>
        public string Execute(string toolName, string jsonArguments)
        {
            // Lookup ignores case. Exceptions from the handler itself, such as bad arguments or an
            // unavailable target, propagate unchanged.
            if (_toolRegistry.TryGetValue(toolName, out var handler))
            {
                return handler(jsonArguments);
            }
            throw new InvalidOperationException($"Unknown AI tool '{toolName}'.");
        }

        /// <summary>
        /// Generates a textual readout of all NumericalBinding and BooleanBinding properties in the settings object.
        /// </summary>
        public string GetCurrentStateDescription(object target)
        {
            // A null prefix means the readout gets no bracketed header line.
            return GetCurrentStateDescription(target, prefix: null);
        }

        /// <summary>
        /// Generates a prefixed textual readout of all NumericalBinding and BooleanBinding properties in the settings object.
        /// </summary>
        public string GetCurrentStateDescription(object target, string? prefix)
        {
            ArgumentNullException.ThrowIfNull(target);

            var sb = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(prefix))
            {
                // The header groups the following lines under the feature prefix, e.g. [wind].
                sb.AppendLine($"[{prefix}]");
            }

            var type = target.GetType();

            // Only numeric and boolean bindings are listed; color and gradient properties and null
            // bindings are skipped.
            foreach (var prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (typeof(NumericalBinding).IsAssignableFrom(prop.PropertyType))
                {
                    var binding = (NumericalBinding?)prop.GetValue(target);
                    if (binding is null) continue;
                    // Values are interpolated with the current culture, unlike the invariant
                    // formatting used in tool results.
                    sb.AppendLine($"- {prop.Name} is currently set to {binding.CurrentValue} (range: {binding.MinValue} to {binding.MaxValue})");
                }
                else if (typeof(BooleanBinding).IsAssignableFrom(prop.PropertyType))
                {
                    var binding = (BooleanBinding?)prop.GetValue(target);
                    if (binding is null) continue;
                    string boolState = binding.Active ? "ON" : "OFF";
                    sb.AppendLine($"- {prop.Name} is currently {boolState}");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Populates a dictionary with current property values for state persistence.
        /// </summary>
        public void PopulateStateDict(object target, string prefix, Dictionary<string, object> dict)
        {
            ArgumentNullException.ThrowIfNull(target);
            ArgumentNullException.ThrowIfNull(dict);

            var type = target.GetType();
            foreach (var prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (typeof(NumericalBinding).IsAssignableFrom(prop.PropertyType))
                {
                    var binding = (NumericalBinding?)prop.GetValue(target);
                    if (binding is null) continue;
                    // Keys join prefix and property name with an underscore, keeping the
                    // property's casing: prefix wind and property Speed give wind_Speed. A null
                    // prefix gives _Speed.
                    dict[prefix + "_" + prop.Name] = binding.CurrentValue;
                }
                else if (typeof(BooleanBinding).IsAssignableFrom(prop.PropertyType))
                {
                    var binding = (BooleanBinding?)prop.GetValue(target);
                    if (binding is null) continue;
                    dict[prefix + "_" + prop.Name] = binding.Active;
                }
                else if (typeof(ColorBinding).IsAssignableFrom(prop.PropertyType))
                {
                    var binding = (ColorBinding?)prop.GetValue(target);
                    if (binding is null) continue;
                    // Colors are stored as hex text from FormatColor, not as Color values.
                    dict[prefix + "_" + prop.Name] = FormatColor(binding.Color);
                }
                else if (typeof(GradientBinding).IsAssignableFrom(prop.PropertyType))
                {
                    var binding = (GradientBinding?)prop.GetValue(target);
                    if (binding is null) continue;
                    // A gradient expands into several keys sharing the prefix_Property stem. A
                    // null name is stored as an empty string.
                    dict[prefix + "_" + prop.Name + "_Name"] = binding.Name ?? string.Empty;
                    dict[prefix + "_" + prop.Name + "_Min"] = binding.MinValue.CurrentValue;
                    dict[prefix + "_" + prop.Name + "_Max"] = binding.MaxValue.CurrentValue;
                    dict[prefix + "_" + prop.Name + "_FilterStart"] = binding.FilterStart.CurrentValue;
                    dict[prefix + "_" + prop.Name + "_FilterEnd"] = binding.FilterEnd.CurrentValue;
                    dict[prefix + "_" + prop.Name + "_FilterActive"] = binding.IsFilterActive;
                    // FilterStart and FilterEnd are treated as fractions of the value range. Min
                    // 0, Max 10, FilterStart 0.2 and FilterEnd 0.8 give FilterMin 2 and FilterMax
                    // 8. With a zero or negative range, these two keys are left untouched.
                    var range = binding.MaxValue.CurrentValue - binding.MinValue.CurrentValue;
                    if (range > 0)
                    {
                        dict[prefix + "_" + prop.Name + "_FilterMin"] = binding.MinValue.CurrentValue + range * binding.FilterStart.CurrentValue;
                        dict[prefix + "_" + prop.Name + "_FilterMax"] = binding.MinValue.CurrentValue + range * binding.FilterEnd.CurrentValue;
                    }
                    dict[prefix + "_" + prop.Name + "_Stepped"] = binding.Stepped;
                    // Stops are saved in position order as plain dictionaries, each with a hex
                    // color and an empty string for a missing label.
                    dict[prefix + "_" + prop.Name + "_Stops"] = binding.Stops.OrderBy(stop => stop.Position).Select(stop => new Dictionary<string, object>
                    {
                        ["position"] = stop.Position,
                        ["color"] = FormatColor(stop.Color),
                        ["label"] = stop.Label ?? string.Empty,
                    }).ToList();
                }
            }
        }

        /// <summary>
        /// Opaque colors get six hex digits, others eight with alpha first. Example: alpha 180 with
        /// red, green and blue 80 gives #B4505050.
        /// </summary>
        private static string FormatColor(Color color)
        {
            return color.A == 255
                ? $"#{color.R:X2}{color.G:X2}{color.B:X2}"
                : $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        /// <summary>
        /// Tool names are only the identifier lowercased: ShadowColor gives shadowcolor.
        /// </summary>
        private static string SanitizeName(string input)
        {
            return input.ToLowerInvariant();
        }

        /// <summary>
        /// Checks run in order and the first match wins, so start/end month and day come before the
        /// bare month and day keys. Examples: StartDay gives start_day, Month gives month, EndHour
        /// gives end_hour, and an hour name without start or end gives null.
        /// </summary>
        private static string? TryGetDateParamKey(string propertyName)
        {
            var lower = propertyName.ToLowerInvariant();
            if (lower.StartsWith("start") && lower.Contains("month")) return "start_month";
            if (lower.StartsWith("end") && lower.Contains("month")) return "end_month";
            if (lower.StartsWith("start") && lower.Contains("day")) return "start_day";
            if (lower.StartsWith("end") && lower.Contains("day")) return "end_day";
            if (lower.Contains("month")) return "month";
            if (lower.Contains("day")) return "day";
            if (lower.StartsWith("start") && lower.Contains("hour")) return "start_hour";
            if (lower.StartsWith("end") && lower.Contains("hour")) return "end_hour";
            return null;
        }

        /// <summary>
        /// A name ending in Toggle is described as a mode named by the rest of the name, e.g.
        /// ShadowToggle gives shadow analysis/mode. A property named just Toggle uses the
        /// lowercased prefix, or the friendly name when the prefix is null or blank. Other names
        /// use a fixed text when the name matches exactly, case-sensitively, and generic wording
        /// otherwise.
        /// </summary>
        private static string DescribeBooleanBinding(string? prefix, string propertyName, string friendlyName)
        {
            string description;
            if (propertyName.EndsWith("Toggle", StringComparison.OrdinalIgnoreCase))
            {
                var scope = propertyName.Length > "Toggle".Length
                    ? HumanizeIdentifier(propertyName[..^"Toggle".Length])
                    : prefix?.Trim().ToLowerInvariant() ?? friendlyName;
                if (string.IsNullOrWhiteSpace(scope)) scope = friendlyName;
                description = "Enables or disables " + scope + " analysis/mode. True turns it on/activates it; false turns it off/deactivates it.";
            }
            else
            {
                description = propertyName switch
                {
                    "InspectGeometry" => "Enables or disables the viewport inspect geometry overlay that shows which objects are assigned as analysis geometry versus context geometry.",
                    "InspectResults" => "Enables or disables result-value inspection labels in the viewport when hovering analysis results.",
                    "GridPoints" => "Enables or disables visible analysis sample points or grid points in the viewport.",
                    "Statistics" => "Shows or hides the HUD statistics/stats panel for the latest analysis results.",
                    "ExpertMode" => "Shows or hides advanced settings, advanced options, and expert controls in the syrarix UI side panel and analysis tabs.",
                    "DoubleSidedAnalysis" => "Sets the advanced Sides control for analysis geometry. False means Single-sided; true means Double-sided/two-sided for open meshes and reverse surface normals.",
                    "Map" => "Shows or hides the viewport site map from the sidebar location controls.",
                    "MapPan" => "Enables or disables the sidebar map pan/adjust-location mode; enabling this also makes the viewport map visible.",
                    "SyrarixView" => "Enables or disables the syrarix viewport display mode used for analysis-focused display.",
                    _ => "Enables or disables " + friendlyName + ". True turns it on/activates it; false turns it off/deactivates it.",
                };
            }
            return description;
        }

        /// <summary>
        /// Lowercases every character. It inserts a space before an uppercase letter that follows a
        /// non-uppercase one, and before each underscore. Examples: GridPoints gives grid points,
        /// and a run of capitals such as RGB stays together as rgb.
        /// </summary>
        private static string HumanizeIdentifier(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return value;

            var builder = new StringBuilder(value.Length + 8);
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                if (i > 0 && char.IsUpper(ch) && !char.IsUpper(value[i - 1]))
                    builder.Append(' ');
                else if (ch == '_')
                    builder.Append(' ');

                builder.Append(char.ToLowerInvariant(ch));
            }

            return builder.ToString();
        }

        /// <summary>
        /// An attribute description wins. Otherwise the name is tested against case-sensitive
        /// prefixes and exact names in order, and the first hit decides. target is the name after
        /// its first six characters, so SelectSurfaces gives surfaces. Names of six characters or
        /// fewer use the whole humanized name, and any other name becomes Runs plus the humanized
        /// name.
        /// </summary>
        private static string DescribeMethod(MethodInfo method)
        {
            var attr = method.GetCustomAttribute<AiToolAttribute>();
            if (attr is not null && !string.IsNullOrWhiteSpace(attr.Description))
                return attr.Description;

            var friendlyName = HumanizeIdentifier(method.Name);
            var target = method.Name.Length > 6
                ? HumanizeIdentifier(method.Name[6..])
                : friendlyName;

            if (method.Name.StartsWith("Select", StringComparison.Ordinal)) return "Prompts the user to select " + target + " in the host viewport.";
            if (method.Name.StartsWith("Add", StringComparison.Ordinal)) return "Adds " + target + " to the current configuration.";
            if (method.Name.StartsWith("Remove", StringComparison.Ordinal)) return "Removes " + target + " from the current configuration.";
            if (method.Name.StartsWith("Clear", StringComparison.Ordinal)) return "Clears " + target + " from the current configuration.";
            if (method.Name.Equals("PauseSimulation", StringComparison.Ordinal)) return "Pauses the currently running simulation while preserving its state.";
            if (method.Name.Equals("ResumeSimulation", StringComparison.Ordinal)) return "Resumes a paused simulation from its current state.";
            if (method.Name.Equals("CancelSimulation", StringComparison.Ordinal)) return "Cancels the simulation and releases any associated resources.";
            if (method.Name.Equals("SetSelectedObjects", StringComparison.Ordinal)) return "Uses the current host selection as the active analysis object set.";
            if (method.Name.Equals("AddSelectedObjects", StringComparison.Ordinal)) return "Adds the current host selection to the active analysis object set.";
            if (method.Name.Equals("RemoveSelectedObjects", StringComparison.Ordinal)) return "Removes the current host selection from the active analysis object set.";

            return "Runs " + friendlyName + ".";
        }

        private static Color ParseColor(string input)
        {
            // A null input becomes empty, which matches nothing below and yields Color.Empty.
            input = input?.Trim() ?? string.Empty;

            // A known .NET color name is tried first, as given.
            var named = Color.FromName(input);
            if (named.IsKnownColor)
                return named;

            // Keeps only letters and digits, so royal blue becomes royalblue, and retries only
            // when that changed the text.
            string normalized = new string(input.Where(char.IsLetterOrDigit).ToArray());
            if (!string.Equals(normalized, input, StringComparison.Ordinal))
            {
                named = Color.FromName(normalized);
                if (named.IsKnownColor)
                    return named;
            }

            // Hex is accepted with or without #. Eight digits are read as alpha, red, green, blue,
            // so 80FF0000 gives alpha 128 and red 255. Six digits go through
            // ColorTranslator.FromHtml. Other lengths, and invalid digits caught below, give
            // Color.Empty.
            string value = input.Trim().TrimStart('#');
            if (value.Length == 8)
            {
                try
                {
                    int a = Convert.ToInt32(value.Substring(0, 2), 16);
                    int r = Convert.ToInt32(value.Substring(2, 2), 16);
                    int g = Convert.ToInt32(value.Substring(4, 2), 16);
                    int b = Convert.ToInt32(value.Substring(6, 2), 16);
                    return Color.FromArgb(a, r, g, b);
                }
                catch { return Color.Empty; }
            }

            if (value.Length == 6)
            {
                try
                {
                    return ColorTranslator.FromHtml("#" + value);
                }
                catch { return Color.Empty; }
            }

            return Color.Empty;
        }

        /// <summary>
        /// Compares normalized names, ignoring case, spaces and punctuation, and returns the first
        /// match in scope order with the preset's canonical name.
        /// </summary>
        private static (string Name, Color Color)? FindColorPreset(string? name, ColorPresetScope scope)
        {
            if (string.IsNullOrWhiteSpace(name))
                return null;

            string target = NormalizePresetName(name);
            foreach (var preset in scope.Presets)
            {
                if (NormalizePresetName(preset.Name).Equals(target, StringComparison.OrdinalIgnoreCase))
                    return (preset.Name, preset.Color);
            }
            return null;
        }

        /// <summary>
        /// Only the sunlight prefix has narrower scopes, chosen by substrings of the lowercased
        /// property name in order. sunpathchart is tested before sunpath because the longer name
        /// also contains the shorter. Every other case, including a null prefix, uses all presets
        /// from all categories.
        /// </summary>
        private static ColorPresetScope GetColorPresetScope(string? prefix, string propertyName)
        {
            var feature = prefix?.Trim().ToLowerInvariant() ?? string.Empty;
            var property = propertyName.Trim().ToLowerInvariant();

            if (feature == "sunlight")
            {
                if (property.Contains("sunpathchart")) return CreateColorPresetScope(ColorPresets.GetSunPathChartPresets());
                if (property.Contains("sunpath")) return CreateColorPresetScope(ColorPresets.GetSunPathPresets());
                if (property.Contains("neutral")) return CreateColorPresetScope(ColorPresets.GetNeutralPresets());
                if (property.Contains("shadow") || property.Contains("morning") || property.Contains("afternoon")) return CreateColorPresetScope(ColorPresets.GetShadowPresets());
            }

            return CreateGlobalColorPresetScope();
        }

        /// <summary>
        /// The source pairs a set of categories with a getter for each category's presets. Each
        /// preset is tagged with its category's display name for grouping in the description.
        /// </summary>
        private static ColorPresetScope CreateColorPresetScope((IEnumerable<PresetCategory> Categories, Func<PresetCategory, List<(string Name, Color Color)>> Get) source)
        {
            var presets = new List<ColorPresetInfo>();
            foreach (var category in source.Categories)
            {
                var categoryName = ColorPresets.GetCategoryName(category);
                foreach (var preset in source.Get(category))
                {
                    presets.Add(new ColorPresetInfo(preset.Name, preset.Color, categoryName));
                }
            }
            return new ColorPresetScope(presets);
        }

        /// <summary>
        /// Same flattening as above, over every category in the preset library.
        /// </summary>
        private static ColorPresetScope CreateGlobalColorPresetScope()
        {
            var presets = new List<ColorPresetInfo>();
            foreach (var category in ColorPresets.AllCategories())
            {
                var categoryName = ColorPresets.GetCategoryName(category);
                foreach (var preset in ColorPresets.GetByCategory(category))
                {
                    presets.Add(new ColorPresetInfo(preset.Name, preset.Color, categoryName));
                }
            }
            return new ColorPresetScope(presets);
        }

        /// <summary>
        /// Produces text like Cat: A (red), B (muted blue); Cat2: C (gray). The scope is already
        /// sorted by category, so each category forms one group.
        /// </summary>
        private static string FormatColorPresetList(ColorPresetScope scope)
        {
            return string.Join("; ", scope.Presets
                .GroupBy(preset => preset.Category, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.Key + ": " + string.Join(", ", group.Select(preset => preset.Name + " (" + DescribeColor(preset.Color) + ")"))));
        }

        /// <summary>
        /// Names the matching preset and its color words when one has the exact ARGB value;
        /// otherwise gives only the color words.
        /// </summary>
        private static string FormatColorDefault(Color color, ColorPresetScope scope)
        {
            var preset = FindMatchingColorPreset(color, scope);
            return preset is { } found ? found.Name + " (" + DescribeColor(found.Color) + ")" : DescribeColor(color);
        }

        /// <summary>
        /// Returns null when no fixed default is known for this feature and property, so the caller
        /// can substitute its own wording.
        /// </summary>
        private static string? TryGetDefaultColorDescription(string? prefix, string propertyName, ColorPresetScope scope)
        {
            var defaultColor = TryGetDefaultColor(prefix, propertyName);
            return defaultColor.HasValue
                ? FormatColorDefault(defaultColor.Value, scope)
                : null;
        }

        /// <summary>
        /// Exact ARGB equality, alpha included; the first match in scope order wins.
        /// </summary>
        private static (string Name, Color Color)? FindMatchingColorPreset(Color color, ColorPresetScope scope)
        {
            foreach (var preset in scope.Presets)
            {
                if (preset.Color.ToArgb() == color.ToArgb())
                    return (preset.Name, preset.Color);
            }
            return null;
        }

        /// <summary>
        /// A fixed table of default colors per feature and property substring. selectedshadow is
        /// tested before shadow because it contains it. The three-component FromArgb calls give
        /// opaque colors.
        /// </summary>
        private static Color? TryGetDefaultColor(string? prefix, string propertyName)
        {
            var feature = prefix?.Trim().ToLowerInvariant() ?? string.Empty;
            var property = propertyName.Trim().ToLowerInvariant();

            if (feature == "sunlight")
            {
                if (property.Contains("selectedshadow")) return Color.FromArgb(180, 220, 100, 180);
                if (property.Contains("shadow")) return Color.FromArgb(180, 80, 80, 80);
                if (property.Contains("neutral")) return Color.FromArgb(210, 210, 210);
                if (property.Contains("morning")) return Color.FromArgb(121, 106, 177);
                if (property.Contains("afternoon")) return Color.FromArgb(230, 137, 131);
            }

            if (feature == "microclimate" && property.Contains("shadowoverlay")) return Color.FromArgb(153, 50, 50, 50);
            if (feature == "views" && property.Contains("solid")) return Color.FromArgb(255, 80, 192, 80);
            return null;
        }

        /// <summary>
        /// Each preset is listed with a short description of its color families.
        /// </summary>
        private static string FormatGradientPresetList(GradientPresetScope scope)
        {
            return string.Join(", ", scope.Presets.Select(preset => preset.Name + " (" + DescribeGradient(preset.Stops) + ")"));
        }

        /// <summary>
        /// Returns null when the feature has no default gradient, or when that default matches no
        /// preset in the scope.
        /// </summary>
        private static string? TryGetDefaultGradientPresetName(string? prefix, string propertyName, GradientPresetScope scope)
        {
            var binding = TryCreateDefaultGradientBinding(prefix, propertyName);
            return binding is null ? null : FindMatchingGradientPresetName(binding, scope);
        }

        /// <summary>
        /// The first matching arm wins, so each feature's property-specific arms come before its
        /// catch-all. A prefix not listed gives null and therefore no default text.
        /// </summary>
        private static GradientBinding? TryCreateDefaultGradientBinding(string? prefix, string propertyName)
        {
            var feature = prefix?.Trim().ToLowerInvariant() ?? string.Empty;
            var property = propertyName.Trim().ToLowerInvariant();

            return feature switch
            {
                "sunlight" when property.Contains("energy") => GradientDefaults.CreateSunlightEnergy(),
                "sunlight" when property.Contains("dualcolor") => GradientDefaults.CreateSunlightDualColor(),
                "sunlight" => GradientDefaults.CreateSunlight(),
                "daylight" when property.Contains("passfail") => GradientDefaults.CreateSpatialDaylightAutonomyPassFail(50),
                "daylight" when property.Contains("sda") => GradientDefaults.CreateSpatialDaylightAutonomy(),
                "daylight" when property.Contains("factor") => GradientDefaults.CreateDaylightFactor(),
                "daylight" => GradientDefaults.CreateDaylightVsc(),
                "wind" when property.Contains("speedup") => GradientDefaults.CreateWindSpeedup(),
                "wind" when property.Contains("comfort") => GradientDefaults.CreateWindComfortLawson(),
                "wind" => GradientDefaults.CreateWindVelocity(),
                "microclimate" => GradientDefaults.CreateMicroclimateUtci(),
                "stormwater" when property.Contains("velocity") => GradientDefaults.CreateStormwaterVelocity(),
                "stormwater" => GradientDefaults.CreateStormwaterDepth(),
                "earthworks" => GradientDefaults.CreateEarthworksCutFill(2),
                "views" => GradientDefaults.CreateViews(),
                _ => null,
            };
        }

        /// <summary>
        /// Collapses consecutive repeats, then removes any later repeats. Stops blue, blue, green,
        /// blue give blue, green, blue and then blue, green.
        /// </summary>
        private static string DescribeGradient(IReadOnlyList<GradientStop> stops)
        {
            var families = stops.OrderBy(stop => stop.Position)
                .Select(stop => DescribeColorFamily(stop.Color))
                .Where(family => !string.IsNullOrWhiteSpace(family))
                .Aggregate(new List<string>(), (acc, family) =>
                {
                    if (acc.Count == 0 || !acc[^1].Equals(family, StringComparison.OrdinalIgnoreCase))
                        acc.Add(family);
                    return acc;
                })
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // No stops, or none with a usable family, gives a generic label.
            if (families.Count == 0) return "custom colors";
            // A single family is reported as shades; black, white and gray all count as gray here.
            if (families.Count == 1) return families[0] is "black" or "white" or "gray" ? "shades of gray" : "shades of " + families[0];
            return string.Join(", ", families);
        }

        /// <summary>
        /// Adds one qualifier to the family, checked in order: muted below saturation 0.35, then
        /// dark below brightness 0.32, then light above 0.82. Example: (128, 0, 0) has saturation 1
        /// and brightness about 0.25, so it gives dark red.
        /// </summary>
        private static string DescribeColor(Color color)
        {
            var family = DescribeColorFamily(color);
            if (family is "black" or "white" or "gray") return family;
            var saturation = color.GetSaturation();
            var brightness = color.GetBrightness();
            if (saturation < 0.35f) return "muted " + family;
            if (brightness < 0.32f) return "dark " + family;
            if (brightness > 0.82f) return "light " + family;
            return family;
        }

        /// <summary>
        /// Uses HSL lightness, saturation and hue from System.Drawing. Very dark colors become
        /// black. Nearly unsaturated colors become white or gray. The rest fall into hue bands.
        /// Example: (139, 69, 19) has hue about 25 and brightness about 0.31, so it is brown rather
        /// than orange.
        /// </summary>
        private static string DescribeColorFamily(Color color)
        {
            var saturation = color.GetSaturation();
            var brightness = color.GetBrightness();
            if (brightness < 0.12f) return "black";
            if (saturation < 0.12f) return brightness > 0.9f ? "white" : "gray";

            var hue = color.GetHue();
            if (hue >= 345 || hue < 15) return "red";
            if (hue < 45) return brightness < 0.55f ? "brown" : "orange";
            if (hue < 70) return "yellow";
            if (hue < 155) return "green";
            if (hue < 185) return "teal";
            if (hue < 200) return "cyan";
            if (hue < 250) return "blue";
            if (hue < 290) return "purple";
            if (hue < 330) return "magenta";
            return "pink";
        }

        /// <summary>
        /// Trims, lowercases and keeps only letters and digits, so Warm Grey and warm-grey both
        /// become warmgrey.
        /// </summary>
        private static string NormalizePresetName(string value)
        {
            return new string(value.Trim().ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        }

        private static (string Name, List<GradientStop> Stops, bool Stepped, float Min, float Max)? FindGradientPreset(string name, GradientPresetScope scope)
        {
            // Lowercasing here makes no difference, since the comparison below already ignores
            // case.
            var target = name.Trim().ToLowerInvariant();
            foreach (var preset in scope.Presets)
            {
                if (preset.Name.Equals(target, StringComparison.OrdinalIgnoreCase))
                    return (preset.Name, preset.Stops, preset.Stepped, preset.Min, preset.Max);
            }
            return null;
        }

        /// <summary>
        /// Returns the first preset in name order that matches the binding's stops and stepping.
        /// </summary>
        private static string? FindMatchingGradientPresetName(GradientBinding binding, GradientPresetScope scope)
        {
            foreach (var preset in scope.Presets)
            {
                if (GradientPresetMatchesBinding(binding, preset))
                    return preset.Name;
            }
            return null;
        }

        /// <summary>
        /// Requires the same stepped flag, the same stop count, and after sorting by position, each
        /// pair of stops within 0.0005 in position and equal in ARGB color. The value range is not
        /// compared.
        /// </summary>
        private static bool GradientPresetMatchesBinding(GradientBinding binding, GradientPresetInfo preset)
        {
            if (binding.Stepped != preset.Stepped)
                return false;
            if (binding.Stops.Count != preset.Stops.Count)
                return false;

            var bindingStops = binding.Stops.OrderBy(stop => stop.Position).ToArray();
            var presetStops = preset.Stops.OrderBy(stop => stop.Position).ToArray();
            for (int i = 0; i < bindingStops.Length; i++)
            {
                if (Math.Abs(bindingStops[i].Position - presetStops[i].Position) > 0.0005f)
                    return false;
                if (bindingStops[i].Color.ToArgb() != presetStops[i].Color.ToArgb())
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Picks a narrower preset set by prefix, then by property-name substrings tested in order.
        /// A prefix not listed, or a null prefix, gets the global set.
        /// </summary>
        private static GradientPresetScope GetGradientPresetScope(string? prefix, string propertyName)
        {
            var feature = prefix?.Trim().ToLowerInvariant() ?? string.Empty;
            var property = propertyName.Trim().ToLowerInvariant();

            if (feature == "sunlight")
            {
                if (property.Contains("energy")) return CreateGradientPresetScope(GradientPresets.GetEnergyPresets());
                return CreateGradientPresetScope(GradientPresets.GetSunlightPresets());
            }

            if (feature == "daylight")
            {
                if (property.Contains("passfail")) return CreateGradientPresetScope(GradientPresets.GetSpatialDaylightAutonomyThresholdPresets());
                if (property.Contains("sda") || property.Contains("autonomy")) return CreateGradientPresetScope(GradientPresets.GetSpatialDaylightAutonomyPresets());
                if (property.Contains("factor")) return CreateGradientPresetScope(GradientPresets.GetDaylightFactorPresets());
                return CreateGradientPresetScope(GradientPresets.GetDaylightPresets());
            }

            if (feature == "wind")
            {
                if (property.Contains("speedup")) return CreateGradientPresetScope(GradientPresets.GetSpeedupPresets());
                if (property.Contains("comfort")) return CreateGradientPresetScope(GradientPresets.GetComfortPresets(new NumericalBinding { CurrentValue = 0 }));
                return CreateGradientPresetScope(GradientPresets.GetWindPresets());
            }

            if (feature == "microclimate") return CreateGradientPresetScope(GradientPresets.GetMicroclimatePresets());

            if (feature == "stormwater")
            {
                if (property.Contains("velocity")) return CreateGradientPresetScope(GradientPresets.GetStormwaterVelocityPresets());
                return CreateGradientPresetScope(GradientPresets.GetStormwaterPresets());
            }

            if (feature == "earthworks") return CreateGradientPresetScope(GradientPresets.GetCutFillPresets());

            return CreateGlobalGradientPresetScope();
        }

        /// <summary>
        /// Flattens the per-category gradient presets into one list, keeping stepping and value
        /// range.
        /// </summary>
        private static GradientPresetScope CreateGradientPresetScope((IEnumerable<PresetCategory> Categories, Func<PresetCategory, List<(string Name, List<GradientStop> Stops, bool Stepped, float Min, float Max)>> Get) source)
        {
            var presets = new List<GradientPresetInfo>();
            foreach (var category in source.Categories)
            {
                foreach (var preset in source.Get(category))
                {
                    presets.Add(new GradientPresetInfo(preset.Name, preset.Stops, preset.Stepped, preset.Min, preset.Max));
                }
            }
            return new GradientPresetScope(presets);
        }

        /// <summary>
        /// Combines the public static stop lists on Gradients, named after their fields, unstepped
        /// and ranged 0 to 1, with every categorized preset. The field-based entries are added
        /// first, so they win when the scope drops duplicate names.
        /// </summary>
        private static GradientPresetScope CreateGlobalGradientPresetScope()
        {
            var presets = new List<GradientPresetInfo>();
            foreach (var field in typeof(Gradients).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (typeof(List<GradientStop>).IsAssignableFrom(field.FieldType))
                {
                    if (field.GetValue(null) is not List<GradientStop> stops)
                        continue;
                    presets.Add(new GradientPresetInfo(field.Name, stops, false, 0f, 1f));
                }
            }

            foreach (var category in GradientPresets.AllCategories())
            {
                foreach (var preset in GradientPresets.GetByCategory(category))
                {
                    presets.Add(new GradientPresetInfo(preset.Name, preset.Stops, preset.IsDiscrete, preset.ValueMin, preset.ValueMax));
                }
            }

            return new GradientPresetScope(presets);
        }

        /// <summary>
        /// One color preset with the display name of its category.
        /// </summary>
        private sealed record ColorPresetInfo(string Name, Color Color, string Category);

        /// <summary>
        /// Presets deduplicated by name ignoring case, where the first added wins, then sorted by
        /// category and then name. Names follows the same order and feeds the schema enum.
        /// </summary>
        private sealed class ColorPresetScope
        {
            public ColorPresetScope(IEnumerable<ColorPresetInfo> presets)
            {
                Presets = presets.GroupBy(preset => preset.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .OrderBy(preset => preset.Category, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(preset => preset.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                Names = Presets.Select(preset => preset.Name).ToList();
            }

            public IReadOnlyList<ColorPresetInfo> Presets { get; }
            public IReadOnlyList<string> Names { get; }
        }

        /// <summary>
        /// One gradient preset: stops, stepped flag and the value range applied to the binding's
        /// min and max.
        /// </summary>
        private sealed record GradientPresetInfo(string Name, List<GradientStop> Stops, bool Stepped, float Min, float Max);

        /// <summary>
        /// Same deduplication as the color scope, with the first added winning, but sorted by name
        /// only. Names feeds the schema enum and error messages.
        /// </summary>
        private sealed class GradientPresetScope
        {
            public GradientPresetScope(IEnumerable<GradientPresetInfo> presets)
            {
                Presets = presets.GroupBy(preset => preset.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .OrderBy(preset => preset.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                Names = Presets.Select(preset => preset.Name).ToList();
            }

            public IReadOnlyList<GradientPresetInfo> Presets { get; }
            public IReadOnlyList<string> Names { get; }
        }
    }
}
