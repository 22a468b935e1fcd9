// Stand-in for the services the plug-in (syrarix) hands the screens: its GlobalSettings, the analysis
// managers, the sign-in, assistant and clipboard services. Every property keeps what is set on it;
// an unset binding property gets one fresh binding of its type, collections come empty, a method
// answers what With set under its name, and every other member answers its default.
// Events are kept so Raise can fire them.
using System.Reflection;
using syrarix.Data;

namespace syrarix.ExampleUI;

public class StandIn : DispatchProxy
{
    private readonly Dictionary<string, object?> _values = new();
    private readonly Dictionary<string, Delegate?> _events = new();

    public static T Create<T>() where T : class => Create<T, StandIn>();

    /// <summary>
    /// Sets a property of a stand-in, also one the interface only lets callers read, or what a
    /// method of that name answers.
    /// </summary>
    public static T With<T>(T standIn, string property, object? value) where T : class
    {
        ((StandIn)(object)standIn)._values[property] = value;
        return standIn;
    }

    public static void Raise(object standIn, string eventName, params object?[] args) =>
        ((StandIn)standIn)._events.GetValueOrDefault(eventName)?.DynamicInvoke(args);

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        string name = method!.Name;
        if (name.StartsWith("get_", StringComparison.Ordinal))
        {
            string key = name[4..];
            if (!_values.TryGetValue(key, out var value))
                _values[key] = value = NewValue(method.ReturnType);
            return value;
        }
        if (name.StartsWith("set_", StringComparison.Ordinal))
        {
            _values[name[4..]] = args![0];
            return null;
        }
        if (name.StartsWith("add_", StringComparison.Ordinal) || name.StartsWith("remove_", StringComparison.Ordinal))
        {
            bool add = name[0] == 'a';
            string key = name[(add ? 4 : 7)..];
            var handler = (Delegate?)args![0];
            _events[key] = add ? Delegate.Combine(_events.GetValueOrDefault(key), handler) : Delegate.Remove(_events.GetValueOrDefault(key), handler);
            return null;
        }
        return _values.TryGetValue(name, out var answer) ? answer : NewValue(method.ReturnType, binding: false);
    }

    private static object? NewValue(Type type, bool binding = true)
    {
        if (type == typeof(void)) return null;
        if (type == typeof(Task)) return Task.CompletedTask;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(type.GetGenericArguments()[0])
                .Invoke(null, [NewValue(type.GetGenericArguments()[0], binding: false)]);
        if (type.IsValueType) return Activator.CreateInstance(type);
        if (type == typeof(string)) return string.Empty;
        if (type.IsArray) return Array.CreateInstance(type.GetElementType()!, 0);
        if (type.IsGenericType && type.Namespace == "System.Collections.Generic")
            return type.IsInterface
                ? Array.CreateInstance(type.GetGenericArguments()[0], 0)
                : Activator.CreateInstance(type);
        return binding && typeof(BindableBase).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null
            ? Activator.CreateInstance(type)
            : null;
    }
}
