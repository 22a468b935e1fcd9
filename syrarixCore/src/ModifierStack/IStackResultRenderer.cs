#nullable disable
using System;
using System.Collections.Concurrent;
using System.Numerics;
using syrarix.Core.GIS;

namespace syrarix.Core.ModifierStack
{
    /// <summary>
    /// Seam zwischen dem Worker des Modifier-Stacks und dem Renderer des
    /// Hosts. Der Core kennt keine Plattform-API — der Host implementiert
    /// dieses Interface.
    /// </summary>
    public interface IStackResultRenderer
    {
        /// <summary>
        /// UUID des Meshes, das das gerade bearbeitete Stack-Ergebnis
        /// repräsentiert.
        /// </summary>
        Guid ActiveMeshId { get; set; }

        /// <summary>
        /// Hands a finished modifier-stack result from the worker to the host's renderer; drawing
        /// stays in the host so the core needs no platform API.
        /// </summary>
        void RenderResult(IStackDataState result);
    }
}
