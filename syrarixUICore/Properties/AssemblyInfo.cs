using System.Runtime.CompilerServices;

// The input router keeps its test hooks (Control.WheelClock, WheelLatchTargetForTests) internal.
[assembly: InternalsVisibleTo("syrarix.Tests")]
