/*
 * Documentation keys for the carbon preview, nested in the shared partial DocumentationIds class
 * under the carbon prefix.
 */
namespace syrarix.Data;

public static partial class DocumentationIds
{
    public static class Carbon
    {
        public const string ExampleStack = "carbon.preview.stack";
        public const string ExampleExpander = "carbon.preview.expander";
    }
}
