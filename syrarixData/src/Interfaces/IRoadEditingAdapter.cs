/*
 * Defines the contract between road editing and its host: selecting roads or intersections,
 * raising RoadSelectionChanged, and reporting parameter edits.
 */
using System;

namespace syrarix.Data.Interfaces
{
    public interface IRoadEditingAdapter
    {
        event EventHandler RoadSelectionChanged;

        Guid SelectedRoadModifierId { get; }
        Guid SelectedRoadCurveId { get; }
        ulong? SelectedIntersectionId { get; }

        void SelectRoad(Guid modifierId, Guid curveId);
        void SelectIntersection(Guid modifierId, ulong intersectionId);
        void ClearRoadSelection();

        void RoadParametersChanged(Guid modifierId, Guid curveId);

        /// <summary>
        /// This default member returns Unit.None unless an implementer overrides it.
        /// </summary>
        Unit RoadLengthUnit => Unit.None;
    }
}
