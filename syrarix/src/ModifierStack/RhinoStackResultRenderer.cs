/*
 * Draws modifier-stack results through a display conduit and redraws the active document's views
 * after every call. A mesh result is passed to the conduit under ActiveMeshId unless the matching
 * terrain element is hidden; any other result, or an empty id, clears the conduit.
 */
using System;
using syrarix.Core.ModifierStack;
using syrarix.Core.ModifierStack.Geometry;
using syrarix.Data;
using syrarix.SceneGeneration;
using Rhino;

namespace syrarix.ModifierStack;

public class RhinoStackResultRenderer : IStackResultRenderer
{
    private readonly ModStackConduit _conduit;
    public Guid ActiveMeshId { get; set; }
    
    internal RhinoStackResultRenderer(ModStackConduit conduit)
    { _conduit = conduit; }

    public void RenderResult(IStackDataState result)
    {
        switch (result)
        {
            case MeshDataState meshDataState when ActiveMeshId != Guid.Empty:
                var isVisible = SyrarixData.SceneElementManager
                    ?.GetElement<TerrainElement>(ActiveMeshId)
                    ?.Definition.IsVisible;
                // A missing element manager or terrain element gives null, which counts as
                // visible; a hidden terrain leaves the conduit as it was.
                if (isVisible ?? true)
                    _conduit.UpdateResult(meshDataState.CoreMesh, ActiveMeshId);
                break;
            default:
                _conduit.ClearResult();
                break;
        }
        RhinoDoc.ActiveDoc?.Views.Redraw();
    }
}
