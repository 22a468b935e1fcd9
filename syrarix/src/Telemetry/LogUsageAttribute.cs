/*
 * Attaches a usage event name, kept in EventName, to a property.
 */
namespace syrarix.Telemetry;

[AttributeUsage(AttributeTargets.Property)]
public class LogUsageAttribute : Attribute
{
    public string EventName { get; }
    public LogUsageAttribute(string eventName)
    {
        EventName = eventName;
    }
}
