using System;
using System.Collections.Generic;
using syrarix.Core.GIS;
using System.Numerics;

namespace syrarix.Core.GIS
{
#nullable disable
    /// <summary>
    /// Adapter über dem AssetBrowser. Stellt selektierte Baum-Zeilen als
    /// (UUID, TreeParameters)-Paare bereit, akzeptiert Parameter-Updates
    /// aus den Sektionen und erzeugt auf Wunsch die Kronen-
    /// und Stamm-Meshes neu.
    /// </summary>
    public interface ITreeAdapter
    {
        /// <summary>
        /// Alle im Browser markierten Baum-Zeilen einmalig lesen.
        /// </summary>
        IReadOnlyList<(Guid id, TreeParameters p)> GetSelectedTrees();

        /// <summary>
        /// Einzelne Zeile für Viewport-Aktionen wie Kamera-Fokus.
        /// </summary>
        (Guid id, TreeParameters p)? GetSelectedTree();

        /// <summary>
        /// Setzt Parameter; regeneriert Meshes und zeichnet nur dann erneut,
        /// wenn <paramref name="redraw"/> wahr ist.
        /// </summary>
        void ApplyParameters(Guid id, TreeParameters newParams, bool redraw = true);

        /// <summary>
        /// Eröffnet eine temporäre Vorschau.
        /// <paramref name="baseline"/> enthält die Eingangswerte jedes adressierbaren Eintrags.
        /// </summary>
        void BeginDynamicPreview(IReadOnlyList<(Guid id, TreeParameters p)> baseline);

        /// <summary>
        /// Aktualisiert und zeichnet die laufende Vorschau ohne Baseline-Neuerhebung.
        /// </summary>
        void PreviewDynamicBatch(IReadOnlyList<(Guid id, TreeParameters p)> updates);

        /// <summary>
        /// Beendet die laufende Vorschau.
        /// </summary>
        void EndDynamicPreview();

        /// <summary>
        /// Ein Batch von Parameter-Updates (z. B. „alle ausgewählten Bäume auf
        /// Gingko + Winter“) anwenden, anstatt N-mal Einzel-Updates zu feuern.
        /// </summary>
        void ApplyBatch(IReadOnlyList<(Guid id, TreeParameters p)> updates);

        /// <summary>
        /// Setzt ein temporäres Saison-Override für die adressierten Bäume
        /// und erzwingt einen Redraw — ohne Stamm- oder Krone-Meshes neu zu
        /// generieren (die Form ändert sich nicht, nur die Saison-Farben).
        ///
        /// <paramref name="season"/> == null löscht das Override und stellt
        /// die "echte" Saison wieder her.
        /// </summary>
        void SetSeasonOverride(IReadOnlyList<Guid> ids, TreeSeason? season);

        /// <summary>
        /// Liefert für jede angefragte UUID das aktuell aktive visuelle
        /// Override. Nicht gebundene oder nicht adressierte UUIDs erscheinen
        /// als <c>null</c>.
        /// </summary>
        IReadOnlyList<TreeSeason?> GetSeasonOverrides(IReadOnlyList<Guid> ids);

        /// <summary>
        /// Einen Batch von Porosity-Overrides anwenden, ohne Meshes neu
        /// zu generieren.
        /// </summary>
    void ApplyPorosityBatch(IReadOnlyList<(Guid id, double porosity)> updates);
}
}
