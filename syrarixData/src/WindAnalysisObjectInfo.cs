/*
 * Holds an immutable list entry for a wind analysis object: id, name, mode, visibility, selection,
 * and an optional elevation.
 */
using System;
using syrarix.Data.Interfaces;

namespace syrarix.Data
{
    public sealed class WindAnalysisObjectInfo
    {
        public WindAnalysisObjectInfo(
            Guid id,
            string name,
            WindAnalysisObjectMode mode,
            bool isVisible,
            bool isSelected,
            double? elevation = null)
        {
            Id = id;
            // A blank or null name shows as "Analysis".
            Name = string.IsNullOrWhiteSpace(name) ? "Analysis" : name;
            Mode = mode;
            IsVisible = isVisible;
            IsSelected = isSelected;
            // Elevation stays null when the constructor is not given one.
            Elevation = elevation;
        }

        public Guid Id { get; }
        public string Name { get; }
        public WindAnalysisObjectMode Mode { get; }
        public bool IsVisible { get; }
        public bool IsSelected { get; }
        public double? Elevation { get; }
    }
}
