/*
 * Holds small nested data types for WindManager: emitter grid settings, the computed overlay
 * geometry drawn for a grid, a record of simulation stop diagnostics, and the kinds of recorded
 * fields. None of them have behaviour beyond storing values.
 */
using Newtonsoft.Json;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using System.Collections.Concurrent;
using System.Diagnostics.Tracing;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using syrarix.Core;
using syrarix.Core.Geometry;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.SceneGeneration;
using syrarix.UI;
using syrarix.Utils;
using Vortice.DXGI;
using Color = System.Drawing.Color;
using DateTime = System.DateTime;
using Point3d = Rhino.Geometry.Point3d;
using WindowsWindow = System.Windows.Window;

namespace syrarix;

internal partial class WindManager : AnalysisManager, IWindManager
{
	internal sealed partial class EmitterGrid
	{
		/// <summary>
		/// The Id is generated once when the grid is created and has no setter, so it stays fixed
		/// for the grid's lifetime.
		/// </summary>
		public Guid Id { get; } = Guid.NewGuid();
		public double WidthPercent = 22.5;
		public double HeightPercent = 22.5;
		public bool Visible = true;
	}
	internal sealed class EmitterGridOverlay
	{
		public Guid Id { get; set; }
		public Point3d Center { get; set; }
		public Vector3d AlongAxis { get; set; }
		public Vector3d LateralAxis { get; set; }
		public double HalfWidth { get; set; }
		public double HalfHeight { get; set; }
		public double Spacing { get; set; }
		/// <summary>
		/// Dots has no setter, so callers fill or clear the existing list instead of replacing it.
		/// </summary>
		public List<Point3d> Dots { get; } = new();
		public bool Selected { get; set; }
	}
	internal sealed record SimulationStopDiagnostics(
		int Generation,
		bool InProgress,
		string Stage,
		double ElapsedMs,
		double StageElapsedMs,
		int PendingStart,
		string Error,
		string[] Timings);
	private enum RecordedFieldKind
	{
		Velocity,
		Comfort,
		Utci,
		NenComfortAndSafety
	}
}
