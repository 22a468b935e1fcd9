/*
 * Holds an immutable list entry for a wind emitter: id, name, visibility and selection.
 */
using System;

namespace syrarix.Data
{
    public sealed class WindEmitterObjectInfo
    {
        public WindEmitterObjectInfo(
            Guid id,
            string name,
            bool isVisible,
            bool isSelected)
        {
            Id = id;
            // A blank or null name shows as "Emitter".
            Name = string.IsNullOrWhiteSpace(name) ? "Emitter" : name;
            IsVisible = isVisible;
            IsSelected = isSelected;
        }

        public Guid Id { get; }
        public string Name { get; }
        public bool IsVisible { get; }
        public bool IsSelected { get; }
    }
}
