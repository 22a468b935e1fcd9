/*
 * Handles the site-setup actions. It places the site outline and the context radius on the shared
 * helper conduit, opens file pickers, shows the tree-survey import dialog and runs the site
 * context import. Outline, center, radius and the enabled flag all live in
 * SyrarixData.HelperConduit, and SiteOutlineCount is kept in step with them (0 or 1). Radii come
 * in as meters and are scaled to model units before they are stored. Each picker keeps its own
 * last folder in static fields and falls back to Downloads. Only one context import runs at a
 * time, tracked through _importCts.
 */
using syrarix.Commands;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI;
using syrarix.Utils;
using Microsoft.Win32;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace syrarix.GIS
{
    public class StartSiteHandler : IStartHandler
    {
        /// <summary>
        /// Fixed ClientGuid gives the EPW picker its own remembered dialog state, separate from the
        /// other pickers.
        /// </summary>
        private static readonly Guid ClimateFileDialogId = new Guid("7627131A-2847-478E-AB10-D997633C01E1");
        /// <summary>
        /// These fields are static, so each picker kind keeps its last folder across handler
        /// instances. Each one is set only after a dialog succeeds.
        /// </summary>
        private static string _lastClimateDirectory;
        private static string _lastTerrainDirectory;
        private static string _lastBuildingDirectory;
        private static string _lastTreePointDirectory;
        private static string _lastPointCloudDirectory;
        /// <summary>
        /// Non-null only while an import is running. ImportSiteContextAsync sets and clears it
        /// atomically, and CancelSiteContextImport reads it.
        /// </summary>
        private CancellationTokenSource _importCts;

        /// <summary>
        /// Returns HRESULT 0 on success. The path buffer it hands back must be freed with
        /// FreeCoTaskMem.
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath(ref Guid folderId, uint flags, IntPtr token, out IntPtr path);

        /// <summary>
        /// This value is in meters. It is scaled by GetMetersToDocScale wherever it is stored as a
        /// radius.
        /// </summary>
        public double DefaultContextExtentMeters => 500.0;
        
        /// <summary>
        /// 0 means no site outline is set and 1 means one is. The methods below update it whenever
        /// the outline state changes.
        /// </summary>
        public NumericalBinding SiteOutlineCount { get; } = new NumericalBinding()
        {
            CurrentValue = 0, MinValue = 0, MaxValue = 1, Increment = 1
        };


        public Task PickSiteOutlineAsync(double initialRadius)
        {
            ExtensionMethods.RunWithRhinoFocus(() =>
            {
                // Conduit state changes only when the pick command succeeds, a boundary id was
                // stored and the conduit exists. Otherwise the call has no effect.
                if (PickSitePlotOutlineCommand.Execute(RhinoDoc.ActiveDoc) == Rhino.Commands.Result.Success && 
                    !SyrarixData.SiteBoundaryId.Equals(Guid.Empty) && SyrarixData.HelperConduit != null)
                {
                    var obj = RhinoDoc.ActiveDoc.Objects.FindId(SyrarixData.SiteBoundaryId);
                    // The boundary object may no longer be in the document. In that case FindId
                    // returns null and nothing is updated.
                    if (obj != null)
                    {
                        if (obj.Geometry is Curve curve)
                        {
                            SyrarixData.HelperConduit.SetSiteImportOutline(SyrarixData.SiteBoundaryId, curve);
                        }
                        else
                        {
                            // A boundary that is not a curve draws no outline, but its bounding
                            // box still sets the center below.
                            SyrarixData.HelperConduit.ClearSiteImportOutline();
                        }

                        SyrarixData.HelperConduit.SiteImportCenter = obj.Geometry.GetBoundingBox(true).Center;
                        // The initial radius is in meters. For example, 500 m in a millimeter
                        // model gives 500 × 1000 = 500000 units.
                        SyrarixData.HelperConduit.SiteImportRadius = (initialRadius * GetMetersToDocScale());
                        SyrarixData.HelperConduit.SiteImportEnabled = true;
                        SiteOutlineCount.CurrentValue = 1;

                        if (SyrarixData.GlobalSettings.DisplayViewportMap.Active)
                        {
                            SyrarixData.HelperConduit.ZoomToSiteImportArea();
                        }

                        RhinoDoc.ActiveDoc.Views.Redraw();
                    }
                }
            });
            // The returned task is always already completed, whatever the callback did.
            return Task.CompletedTask;
        }

        public void RemoveSiteOutline()
        {
            ClearSiteOutline();
        }

        /// <summary>
        /// Clears the boundary id, the drawn outline and the count together, so the count cannot
        /// say an outline exists when none does.
        /// </summary>
        public void ClearSiteOutline()
        {
            SyrarixData.SiteBoundaryId = Guid.Empty;
            SyrarixData.HelperConduit?.ClearSiteImportOutline();
            SiteOutlineCount.CurrentValue = 0;

            // The redraw is sent to the UI thread and skipped when no document is open.
            RhinoApp.InvokeOnUiThread(() =>
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                {
                    return;
                }

                doc.RedrawFast();
            });
        }

        /// <summary>
        /// The radius is in meters. If there is no conduit, the call does nothing, not even a
        /// redraw.
        /// </summary>
        public void SetContextExtent(double radius)
        {
            if (SyrarixData.HelperConduit != null)
            {
                SyrarixData.HelperConduit.SiteImportRadius = (radius * GetMetersToDocScale());
                
                // Zooms only when the preview is on and the viewport map is active. The radius is
                // stored either way.
                if (SyrarixData.HelperConduit.SiteImportEnabled && SyrarixData.GlobalSettings.DisplayViewportMap.Active)
                {
                    SyrarixData.HelperConduit.ZoomToSiteImportArea();
                }

                RhinoApp.InvokeOnUiThread(() =>
                {
                    var doc = RhinoDoc.ActiveDoc;
                    if (doc == null)
                    {
                        return;
                    }

                    doc.RedrawFast();
                });
            }
        }

        public void SetLocation(LocationResult location, bool fetchClimateData)
        {
            SyrarixData.GlobalSettings.LocTime.SetLocation(location, fetchClimateData);
            RhinoDoc.ActiveDoc?.RedrawFast();
        }
        
        /// <summary>
        /// Fills in defaults so the preview is always switched on. With no outline, the center goes
        /// to the origin. With no usable radius, the radius becomes the 500 m default in model
        /// units.
        /// </summary>
        public void ShowSiteImportPreview()
        {
            var helper = SyrarixData.HelperConduit;
            if (helper == null)
            {
                return;
            }

            var hasOutline = helper.SiteImportEnabled;
            // A radius at or below 2^-32 counts as unset, so zero and tiny radii are replaced.
            var hasRadius = helper.SiteImportRadius > 1.0 / 4294967296.0;
            var updated = false;

            if (!hasOutline)
            {
                helper.ClearSiteImportOutline();
                SiteOutlineCount.CurrentValue = 0;
                helper.SiteImportCenter = Point3d.Origin;
                updated = true;
            }

            var defaultRadiusInDocUnits = DefaultContextExtentMeters * GetMetersToDocScale();
            if (!hasRadius)
            {
                helper.SiteImportRadius = defaultRadiusInDocUnits;
                updated = true;
            }

            // Nothing above changes SiteImportEnabled, so this branch runs exactly when hasOutline
            // was false.
            if (!helper.SiteImportEnabled)
            {
                helper.SiteImportEnabled = true;
                updated = true;
            }

            if (SyrarixData.GlobalSettings.DisplayViewportMap.Active)
            {
                helper.ZoomToSiteImportArea();
                updated = true;
            }

            // A redraw is requested only when something changed. When the viewport map is active
            // that is always true, because of the zoom.
            if (updated)
            {
                RhinoApp.InvokeOnUiThread(() =>
                {
                    var doc = RhinoDoc.ActiveDoc;
                    if (doc == null)
                    {
                        return;
                    }

                    doc.RedrawFast();
                });
            }
        }
        
        /// <summary>
        /// Returns the chosen path, or null if the dialog was cancelled.
        /// </summary>
        public string SelectClimateFile()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select EPW file",
                Filter = "EPW files (*.epw)|*.epw|All files (*.*)|*.*",
                DefaultExt = ".epw",
                ClientGuid = ClimateFileDialogId,
                Multiselect = false
            };

            ApplyInitialDirectory(dialog, _lastClimateDirectory);
            // Through the "All files" filter a non-.epw file can be chosen. Such a choice cancels
            // the OK, keeps the dialog open and shows a message. The extension check ignores case,
            // so ".EPW" is accepted.
            dialog.FileOk += (_, e) =>
            {
                var extension = System.IO.Path.GetExtension(dialog.FileName);
                if (string.Equals(extension, ".epw", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                e.Cancel = true;
                System.Windows.MessageBox.Show(
                    "Select an EnergyPlus weather file with the .epw extension.",
                    "Select EPW file",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            };
            if (dialog.ShowDialog() != true)
            {
                return null;
            }

            _lastClimateDirectory = System.IO.Path.GetDirectoryName(dialog.FileName);
            return dialog.FileName;
        }

        /// <summary>
        /// Returns an empty array when cancelled, never null. The same holds for the building,
        /// tree-point and point-cloud pickers.
        /// </summary>
        public string[] SelectTerrainFiles()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select DEM files",
                Filter = "DEM files (*.tif;*.tiff;*.asc)|*.tif;*.tiff;*.asc|GeoTIFF (*.tif;*.tiff)|*.tif;*.tiff|ASCII grid (*.asc)|*.asc",
                Multiselect = true
            };

            ApplyInitialDirectory(dialog, _lastTerrainDirectory);
            if (dialog.ShowDialog() != true)
            {
                return Array.Empty<string>();
            }

            if (dialog.FileNames.Length > 0)
            {
                // Files picked in one dialog come from one folder, so the first file's folder is
                // remembered.
                _lastTerrainDirectory = System.IO.Path.GetDirectoryName(dialog.FileNames[0]);
            }

            return dialog.FileNames;
        }

        public string[] SelectBuildingFiles()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select building files",
                Filter = "3D files (*.3dm;*.dwg;*.dxf;*.obj;*.fbx;*.dae;*.stl;*.skp;*.ifc;*.step;*.stp;*.igs;*.iges;*.3ds;*.ply)|*.3dm;*.dwg;*.dxf;*.obj;*.fbx;*.dae;*.stl;*.skp;*.ifc;*.step;*.stp;*.igs;*.iges;*.3ds;*.ply|Rhino files (*.3dm)|*.3dm|CAD files (*.dwg;*.dxf;*.ifc)|*.dwg;*.dxf;*.ifc|Mesh files (*.obj;*.fbx;*.dae;*.stl;*.skp;*.3ds;*.ply)|*.obj;*.fbx;*.dae;*.stl;*.skp;*.3ds;*.ply|STEP/IGES (*.step;*.stp;*.igs;*.iges)|*.step;*.stp;*.igs;*.iges|All files (*.*)|*.*",
                Multiselect = true
            };

            ApplyInitialDirectory(dialog, _lastBuildingDirectory);
            if (dialog.ShowDialog() != true)
            {
                return Array.Empty<string>();
            }

            if (dialog.FileNames.Length > 0)
            {
                _lastBuildingDirectory = System.IO.Path.GetDirectoryName(dialog.FileNames[0]);
            }

            return dialog.FileNames;
        }

        public string[] SelectTreePointFiles()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select tree point files",
                Filter = "Tree point files (*.csv;*.txt;*.xyz)|*.csv;*.txt;*.xyz|CSV (*.csv)|*.csv|Text points (*.txt;*.xyz)|*.txt;*.xyz",
                Multiselect = true
            };

            ApplyInitialDirectory(dialog, _lastTreePointDirectory);
            if (dialog.ShowDialog() != true)
            {
                return Array.Empty<string>();
            }

            if (dialog.FileNames.Length > 0)
            {
                _lastTreePointDirectory = System.IO.Path.GetDirectoryName(dialog.FileNames[0]);
            }

            return dialog.FileNames;
        }

        /// <summary>
        /// Returns null when no files are given or when the panel closes without confirming,
        /// because result is only set by the confirm callback.
        /// </summary>
        public System.Collections.Generic.List<TreeSurveyImportPlan> ConfigureTreeSurveyImport(System.Collections.Generic.IReadOnlyList<string> filePaths)
        {
            if (filePaths == null || filePaths.Count == 0)
            {
                return null;
            }

            var settings = SyrarixData.GlobalSettings;
            var defaultRadiusMeters = DefaultContextExtentMeters;
            var helper = SyrarixData.HelperConduit;
            // Uses the current preview radius when there is one, converted back to meters. For
            // example, 250000 units in a millimeter model / 1000 = 250 m. Otherwise it uses the
            // 500 m default.
            if (helper != null && helper.SiteImportRadius > (1.0 / 4294967296.0))
            {
                var metersToDocScale = GetMetersToDocScale();
                // This guard keeps the division from using a zero or near-zero scale.
                if (metersToDocScale > (1.0 / 4294967296.0))
                {
                    defaultRadiusMeters = helper.SiteImportRadius / metersToDocScale;
                }
            }

            System.Collections.Generic.List<TreeSurveyImportPlan> result = null;
            // The dialog is declared before the panel so the panel's callbacks can close it. The
            // null checks cover callbacks that fire before it is assigned.
            SyrarixSkiaModalDialog dialog = null;

            var panel = new TreeSurveyImportPanel(
                filePaths,
                settings.Latitude,
                settings.Longitude,
                defaultRadiusMeters,
                plans =>
                {
                    result = plans;
                    dialog?.Close();
                },
                () =>
                {
                    dialog?.Close();
                });

            // 90% of the screen work area height, truncated to an integer. It is passed as the
            // dialog's height limits.
            var workAreaHeight = (int)(System.Windows.SystemParameters.WorkArea.Height * 0.9);
            var dialogWidth = TreeSurveyImportPanel.PreferredDialogWidth;
            // Measures the panel at the fixed dialog width with unlimited height to get its
            // natural height, rounded up. The same function is reused on every resize request.
            double ComputeDialogHeight()
            {
                panel.Measure(new System.Drawing.SizeF(dialogWidth, float.PositiveInfinity));
                return Math.Ceiling((double)panel.DesiredSize.Height);
            }

            dialog = new SyrarixSkiaModalDialog(panel, "Import Tree Survey", dialogWidth, ComputeDialogHeight(), workAreaHeight, workAreaHeight);
            // Assigned after the dialog exists, so a resize always animates the dialog that is
            // being shown.
            panel.RequestResize = () => dialog?.AnimateContentHeight(ComputeDialogHeight());
            dialog.ShowDialog();
            return result;
        }

        public string[] SelectPointCloudFiles()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select point-cloud files",
                Filter = "Point clouds (*.las;*.laz;*.e57;*.xyz;*.csv;*.txt;*.asc;*.pts;*.ply)|*.las;*.laz;*.e57;*.xyz;*.csv;*.txt;*.asc;*.pts;*.ply|LAS/LAZ (*.las;*.laz)|*.las;*.laz|E57 (*.e57)|*.e57|Text point clouds (*.xyz;*.csv;*.txt;*.asc;*.pts)|*.xyz;*.csv;*.txt;*.asc;*.pts|PLY (*.ply)|*.ply",
                Multiselect = true
            };

            ApplyInitialDirectory(dialog, _lastPointCloudDirectory);
            if (dialog.ShowDialog() != true)
            {
                return Array.Empty<string>();
            }

            if (dialog.FileNames.Length > 0)
            {
                _lastPointCloudDirectory = System.IO.Path.GetDirectoryName(dialog.FileNames[0]);
            }

            return dialog.FileNames;
        }

        /// <summary>
        /// Uses the remembered folder only if it is non-blank and still exists. Otherwise it uses
        /// Downloads. If neither is found, the dialog keeps its default folder.
        /// </summary>
        private static void ApplyInitialDirectory(OpenFileDialog dialog, string lastDirectory)
        {
            if (!string.IsNullOrWhiteSpace(lastDirectory) && System.IO.Directory.Exists(lastDirectory))
            {
                dialog.InitialDirectory = lastDirectory;
                return;
            }

            var downloadsDirectory = GetDownloadsDirectory();
            if (!string.IsNullOrWhiteSpace(downloadsDirectory))
            {
                dialog.InitialDirectory = downloadsDirectory;
            }
        }

        /// <summary>
        /// Asks the shell for the Downloads known folder first. On failure it tries
        /// UserProfile\Downloads, and returns null if that folder does not exist.
        /// </summary>
        private static string GetDownloadsDirectory()
        {
            // FOLDERID_Downloads: {374DE290-123F-4565-9164-39C4925E467B}.
            var folderId = new Guid("374DE290-123F-4565-9164-39C4925E467B");
            var pathPtr = IntPtr.Zero;
            try
            {
                if (SHGetKnownFolderPath(ref folderId, 0, IntPtr.Zero, out pathPtr) == 0 && pathPtr != IntPtr.Zero)
                {
                    return Marshal.PtrToStringUni(pathPtr);
                }
            }
            finally
            {
                // Runs on every path, so the shell buffer is freed even when the string is
                // returned. FreeCoTaskMem ignores IntPtr.Zero.
                Marshal.FreeCoTaskMem(pathPtr);
            }

            var fallback = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            return System.IO.Directory.Exists(fallback) ? fallback : null;
        }

        /// <summary>
        /// Does nothing when no import is running. ObjectDisposedException is swallowed because the
        /// import's finally can dispose the source between the read and Cancel.
        /// </summary>
        public void CancelSiteContextImport()
        {
            var importCts = _importCts;
            if (importCts == null)
            {
                return;
            }

            try
            {
                importCts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public async Task<bool> ImportSiteContextAsync(
            double lat,
            double lon,
            double radius,
            SiteContextImportOptions options = null,
            Action<SiteContextImportProgress> progress = null)
        {
            options ??= SiteContextImportOptions.Default;
            var importCts = new CancellationTokenSource();
            // Atomically claims the slot only if it is empty. A second concurrent call disposes
            // its own source and returns false without importing.
            if (Interlocked.CompareExchange(ref _importCts, importCts, null) != null)
            {
                importCts.Dispose();
                return false;
            }

            try
            {
                // The preview outline and radius are cleared and the count reset before the import
                // begins.
                if (SyrarixData.HelperConduit != null)
                {
                    SyrarixData.HelperConduit.SiteImportEnabled = false;
                    SyrarixData.HelperConduit.ClearSiteImportOutline();
                    SyrarixData.HelperConduit.SiteImportRadius = 0;
                    SiteOutlineCount.CurrentValue = 0;
                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        RhinoDoc.ActiveDoc?.RedrawFast();
                    });
                }

                // The weather pipeline is touched only when no local climate file is given. It is
                // started if climate data is requested and cancelled otherwise.
                if (string.IsNullOrWhiteSpace(options.LocalClimateFilePath))
                {
                    if (options.ClimateData)
                    {
                        SyrarixData.GlobalSettings.LocTime.EnsureWeatherPipelineForCurrentLocation();
                    }
                    else
                    {
                        SyrarixData.GlobalSettings.LocTime.CancelWeatherPipeline();
                    }
                }

                ToastManager.Show("Preparing context data. This may take up to 5 minutes.", durationMs: 8000);
                var contextRadius = radius;
                Action<SiteContextImportProgress> report = null;
                if (progress != null)
                {
                    // Progress updates are marshaled to the Eto UI thread, or to Rhino's UI thread
                    // when there is no Eto application. This lets the caller's callback update UI.
                    report = update =>
                    {
                        var eto = Eto.Forms.Application.Instance;
                        if (eto != null)
                        {
                            eto.AsyncInvoke(() => progress(update));
                        }
                        else
                        {
                            RhinoApp.InvokeOnUiThread(() => progress(update));
                        }
                    };
                }
                return await ImportSiteContextCommand.ExecuteProgrammatically(
                    RhinoDoc.ActiveDoc,
                    lat,
                    lon,
                    contextRadius,
                    SiteContextFetcher.TextureMode.LandUse,
                    options,
                    null,
                    importCts.Token,
                    report);
            }
            catch (Exception ex)
            {
                // The failure is logged to the Rhino command line and then rethrown, so callers
                // still see the exception.
                RhinoApp.InvokeOnUiThread(() =>
                {
                    RhinoApp.WriteLine("Setup failed: " + ex.Message);
                });
                throw;
            }
            finally
            {
                // Runs however the import ends: the boundary id is cleared, and the slot is
                // released only if it still holds this import's source, then the source is
                // disposed.
                SyrarixData.SiteBoundaryId = Guid.Empty;
                Interlocked.CompareExchange(ref _importCts, null, importCts);
                importCts.Dispose();
            }
        }

        /// <summary>
        /// Factor from meters to model units. For example, this is 1000 for millimeters. It is 1.0
        /// when no document is active.
        /// </summary>
        private static double GetMetersToDocScale()
        {
            return RhinoDoc.ActiveDoc != null
                ? RhinoMath.UnitScale(UnitSystem.Meters, RhinoDoc.ActiveDoc.ModelUnitSystem)
                : 1.0;
        }
    }
}
