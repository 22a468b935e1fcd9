// Directory.Build.props turns off the generated assembly attributes, so the friends the csproj names
// are declared here.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("syrarixGH")]
[assembly: InternalsVisibleTo("syrarix.Tests")]
