using System;
using Grasshopper.Kernel;

namespace syrarix.GH
{
    /// <summary>
    /// What Grasshopper shows about this assembly in its component library.
    /// </summary>
    public class SyrarixGHInfo : GH_AssemblyInfo
    {
        public override string Name => "syrarix";

        public override string Description => "syrarix components for Grasshopper: reference the trees of the model and read their parameters.";

        public override Guid Id => new Guid("8B6D2F41-3E7C-4A95-B0D8-5C1E9A7F2364");

        public override string AuthorName => "syrarix";
    }
}
