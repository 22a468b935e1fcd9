/*
 * Checks that a dragged gradient preset is usable and finds which control under the pointer will
 * accept it. A drop target is found by walking up the control tree from the deepest control that
 * was hit.
 */
using System.Drawing;
using System.Linq;

namespace syrarix.UI.Core
{
	/// <summary>
	/// Protocol helper for cataloged-gradient drags; targets only answer validity questions.
	/// </summary>
	public static class GradientPresetDrop
	{
		public static bool IsValid(syrarix.Data.GradientBinding preset)
		{
			int count = preset.Stops.Count;
			// Between 2 and 4096 stops, each at a finite position in 0..1; NaN fails the IsFinite
			// check.
			return count >= 2 && count <= 4096
				&& preset.Stops.All(stop => float.IsFinite(stop.Position) && stop.Position >= 0f && stop.Position <= 1f);
		}

		public static IGradientPresetDropTarget? FindTarget(Control root, PointF point)
		{
			var current = root.HitTestDeep(point);
			while (current != null)
			{
				// Stops the whole search on a disposed control rather than continuing to its
				// parents.
				if (current.IsDisposed)
					return null;
				if (current is IGradientPresetDropTarget target && target.CanAcceptGradientPreset)
					return target;
				current = current.Parent;
			}
			return null;
		}
	}
}
