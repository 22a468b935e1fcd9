using System.Drawing;

namespace syrarix.GH
{
    /// <summary>
    /// Icons of the syrarix components. The art is not in the repository: each icon is a blank
    /// 24 x 24 placeholder, made when first asked for.
    /// </summary>
    internal static class SyrarixComponentIcons
    {
        private static Bitmap _selectTrees;

        public static Bitmap SelectTrees => _selectTrees ??= new Bitmap(24, 24);
    }
}
