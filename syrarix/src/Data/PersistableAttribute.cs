/*
 * Marker attribute with no data, allowed at most once per property.
 */
namespace syrarix.Data
{
    [System.AttributeUsage(System.AttributeTargets.Property, AllowMultiple = false)]
    public class PersistableAttribute : System.Attribute
    {
        public PersistableAttribute()
        {
        }
    }
}
