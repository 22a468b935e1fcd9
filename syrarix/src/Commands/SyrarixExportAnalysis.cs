/*
 * Runs the analysis export with the display value label switched off, sending scripted runs to
 * MediaExporter's image export and interactive runs to RunInteractiveExport, then restores the
 * label.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using syrarix.Data;
using syrarix.Exporters;


namespace syrarix.Commands
{
   /// <summary>
   /// Rhino Command to export analysis results
   /// </summary>
   // ReSharper disable once UnusedMember.Global
   public partial class SyrarixExportAnalysis : Command
   {

      const int NamedViewPreviewLongEdge = 480;

      const double ReportMinInletSpeed = 0.1;


      public override string EnglishName => "syrarixExportAnalysis";

      private static bool IsPickableModelView(RhinoDoc doc, RhinoView view)
      {
         // Layout page views and views lacking an active viewport are rejected; any other view
         // counts only if its runtime serial number matches a view of this document.
         if (doc == null || view == null || view is RhinoPageView || view.ActiveViewport == null)
            return false;
         foreach (var d in doc.Views)
         {
            if (d.RuntimeSerialNumber == view.RuntimeSerialNumber)
               return true;
         }
         return false;
      }

      protected override Result RunCommand(RhinoDoc doc, RunMode mode)
      {
         Telemetry.UsageLogger.Instance.Log("ExportAnalysisCmd");
         var savedLabel = SyrarixData.GlobalSettings.DisplayValueLabel.Active;
         SyrarixData.GlobalSettings.DisplayValueLabel.Active = false;
         try
         {
            if (mode == RunMode.Scripted)
               return MediaExporter.RunScriptedImageExport(doc);
            return RunInteractiveExport(doc);
         }
         finally
         {
            // Restoring in finally keeps the user's label setting even when an export returns
            // early or throws.
            SyrarixData.GlobalSettings.DisplayValueLabel.Active = savedLabel;
         }
      }

   }
}
