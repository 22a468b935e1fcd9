/*
 * Keeps one Rhino object's geometry in three forms: a world mesh taken from a runtime override,
 * the scene element manager or the object's render mesh; a scene mesh shifted so the scene origin
 * sits at zero; and a CoreMesh built from that scene mesh. Callers first call an
 * InitializeForScene overload, then stage a transform in Xform and call Refresh, which applies it
 * to both meshes and the CoreMesh, or rebuilds everything from the document when Xform is Unset.
 * World transforms are conjugated by the origin shift before they reach scene space. The class
 * also attaches and tracks SyrarixObjectUserData on the document object.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using syrarix.Core.Geometry;
using syrarix.Data;
using syrarix.SceneGeneration;
using syrarix.Utils;
using syrarix.Core.GIS;

namespace syrarix;

internal class BaseMesh
{
	private SyrarixObjectUserData _objectUserData;
	protected Mesh _worldMesh;
	protected Mesh _sceneMesh;
	private Mesh _runtimeWorldMesh;

	public Guid Id { get; protected set; }
	public uint EngineId { get; set; }
	public CoreMesh CoreMesh { get; protected set; }
	public bool IsDynamic { get; set; }
	public Transform Xform { get; set; }
	public Transform DynamicXform { get; set; } = Transform.Identity;
	internal Transform LiveAnalysisXform { get; set; } = Transform.Identity;
	internal Transform AppliedLiveAnalysisXform { get; set; } = Transform.Identity;
	internal TreeSeason? SourceTreeSeason { get; private set; }

	public bool HasPendingChanges { get; set; }
	public bool HasPendingSeasonChange { get; set; }
	public bool VoxelizationGeometryDirty { get; set; }
	public bool IsVisibleInAnalysis { get; private set; } = true;
	protected Point3d SceneOriginWorld { get; private set; } = Point3d.Origin;
	internal Mesh SceneMesh => _sceneMesh;
	internal BoundingBox WorldBoundingBox => _worldMesh?.GetBoundingBox(false) ?? BoundingBox.Empty;
	internal BoundingBox SourceWorldBoundingBox => _worldMesh?.GetBoundingBox(false)
		?? _runtimeWorldMesh?.GetBoundingBox(false)
		?? BoundingBox.Empty;
	internal bool IsRuntimeMesh => _runtimeWorldMesh != null;

	public BaseMesh(Guid objectId)
	{
		Id = objectId;
		EngineId = uint.MaxValue;
		// Xform starts Unset, so the first Refresh rebuilds from the document instead of applying
		// a transform.
		Xform = Transform.Unset;
	}

	internal void InitializeForScene(Point3d sceneOrigin)
	{
		SceneOriginWorld = sceneOrigin;
		BuildFromDocument();
	}

	/// <summary>
	/// Keeps the world mesh and recomputes only the scene mesh and CoreMesh against the new origin.
	/// </summary>
	internal void RecenterForScene(Point3d sceneOrigin)
	{
		SceneOriginWorld = sceneOrigin;
		RebuildSceneMesh();
	}

	protected Transform GetWorldToSceneTransform()
	{
		return Transform.Translation(-SceneOriginWorld.X, -SceneOriginWorld.Y, -SceneOriginWorld.Z);
	}

	protected Transform GetSceneToWorldTransform()
	{
		return Transform.Translation(SceneOriginWorld.X, SceneOriginWorld.Y, SceneOriginWorld.Z);
	}

	internal Mesh? DuplicateSceneMesh()
	{
		return _sceneMesh?.DuplicateMesh();
	}

	internal Transform ComposeDisplayTransform(Transform worldTransform)
	{
		return worldTransform * GetSceneToWorldTransform();
	}

	internal Transform ToSceneTransform(Transform worldTransform)
	{
		// Rhino applies the right-hand factor first, so a scene point is moved to world space,
		// transformed, then moved back. With origin (100,0,0), a rotation about the world origin
		// becomes a rotation about scene point (-100,0,0), while a pure translation stays
		// unchanged.
		return GetWorldToSceneTransform() * worldTransform * GetSceneToWorldTransform();
	}

	/// <summary>
	/// Returns the top three rows of the scene transform in row-major order as floats; the fourth
	/// row is dropped.
	/// </summary>
	internal float[] ToSceneTransform3x4(Transform worldTransform)
	{
		Transform sceneTransform = ToSceneTransform(worldTransform);
		return new[]
		{
			(float)sceneTransform[0, 0], (float)sceneTransform[0, 1], (float)sceneTransform[0, 2], (float)sceneTransform[0, 3],
			(float)sceneTransform[1, 0], (float)sceneTransform[1, 1], (float)sceneTransform[1, 2], (float)sceneTransform[1, 3],
			(float)sceneTransform[2, 0], (float)sceneTransform[2, 1], (float)sceneTransform[2, 2], (float)sceneTransform[2, 3]
		};
	}

	private void BuildCoreFromSceneMesh()
	{
		if (_sceneMesh is null)
		{
			throw new ArgumentNullException(nameof(_sceneMesh));
		}
		// The replacement is created before the old CoreMesh is disposed, so a failed creation
		// does not leave CoreMesh referring to a disposed instance.
		CoreMesh oldCoreMesh = CoreMesh;
		CoreMesh = CreateCoreMesh(_sceneMesh);
		oldCoreMesh?.Dispose();
		if (CoreMesh is null)
		{
			throw new ArgumentNullException(nameof(CoreMesh));
		}
	}

	protected virtual void BuildFromDocument()
	{
		Mesh? previousMesh = _worldMesh;
		TreeSeason? previousTreeSeason = SourceTreeSeason;
		// On failure only the world mesh and tree season are put back, and the exception is
		// rethrown to the caller.
		try
		{
			_worldMesh = ResolveWorldMesh();
			RebuildSceneMesh();
		}
		catch
		{
			_worldMesh = previousMesh;
			SourceTreeSeason = previousTreeSeason;
			throw;
		}
	}

	internal void InitializeForScene(Point3d sceneOrigin, Mesh worldMesh, TreeSeason? sourceTreeSeason)
	{
		SceneOriginWorld = sceneOrigin;
		BuildFromWorldMesh(worldMesh, sourceTreeSeason);
	}

	protected void BuildFromWorldMesh(Mesh worldMesh, TreeSeason? sourceTreeSeason)
	{
		_worldMesh = worldMesh ?? throw new ArgumentNullException(nameof(worldMesh));
		SourceTreeSeason = sourceTreeSeason;
		RebuildSceneMesh();
	}

	/// <summary>
	/// Clearing Xform discards any staged transform, so the next Refresh calls BuildFromDocument,
	/// which resolves the mesh again and replaces this override.
	/// </summary>
	internal void OverrideWorldMesh(Mesh worldMesh, TreeSeason? sourceTreeSeason = null)
	{
		BuildFromWorldMesh(worldMesh, sourceTreeSeason);
		Xform = Transform.Unset;
	}

	internal void SetRuntimeWorldMesh(Mesh? worldMesh)
	{
		// A copy is stored so later edits to the caller's mesh have no effect here; passing null
		// clears the override. It is only read on the next BuildFromDocument.
		_runtimeWorldMesh = worldMesh?.DuplicateMesh();
	}

	// Rebuilds the scene mesh from the current world mesh and current
	// scene origin without changing any staged pending transform.
	protected virtual void RebuildSceneMesh()
	{
		if (_worldMesh is null)
		{
			throw new ArgumentNullException(nameof(_worldMesh));
		}

		// The world mesh is duplicated so it stays in world coordinates. With origin
		// (1000,2000,0), the world vertex (1005,2003,1) becomes (5,3,1) in the scene mesh.
		_sceneMesh = _worldMesh.DuplicateMesh();
		_sceneMesh.Transform(GetWorldToSceneTransform());
		BuildCoreFromSceneMesh();
	}

	/// <summary>
	/// Both meshes are moved in place: the world mesh by Xform, the scene mesh by its conjugated
	/// form. The CoreMesh then receives the new vertex buffer and the same scene transform, so all
	/// three stay in step.
	/// </summary>
	protected virtual void UpdateVertices()
	{
		_worldMesh.Transform(Xform);
		Transform sceneXform = ToSceneTransform(Xform);
		_sceneMesh.Transform(sceneXform);
		CoreMesh.UpdateVertices(_sceneMesh.GetVertexArrayPointer());
		CoreMesh.ApplyMeshTransform(sceneXform.ToDoubleArray(true));
	}

	internal virtual void Refresh()
	{
		if (Xform != Transform.Unset)
		{
			// Static objects fold the inverse of the dynamic transform into Xform first, so the
			// mesh is moved back out of its dynamic pose before the staged transform applies. A
			// non-invertible DynamicXform is dropped without being undone.
			if (!IsDynamic && DynamicXform != Transform.Identity)
			{
				if (DynamicXform.TryGetInverse(out Transform inverseDynTransform))
				{
					Xform *= inverseDynTransform;
				}
				DynamicXform = Transform.Identity;
			}
			UpdateVertices();
		}
		else
		{
			BuildFromDocument();
			if (!IsDynamic)
			{
				DynamicXform = Transform.Identity;
			}
		}
		// Each staged transform is consumed exactly once; a second Refresh without a new Xform
		// rebuilds from the document.
		Xform = Transform.Unset;
	}

	protected virtual CoreMesh? CreateCoreMesh(Mesh sceneMesh)
	{
		if (sceneMesh is null)
		{
			return null;
		}
		return sceneMesh.ToCoreMesh();
	}

	private Mesh ResolveWorldMesh()
	{
		// The runtime mesh has first priority and leaves SourceTreeSeason unchanged. Next comes
		// the effective mesh from the scene element manager, then the Rhino object's render mesh.
		if (_runtimeWorldMesh is not null)
		{
			return _runtimeWorldMesh.DuplicateMesh();
		}

		if (SyrarixData.SceneElementManager is { } sceneElements
			&& sceneElements.TryGetEffectiveRhinoMesh(
				Id,
				out Mesh sceneMesh,
				out SceneGeometrySourceKind _))
		{
			// The season is taken only when the document object is a VegetationElement; any other
			// object clears it to null.
			SourceTreeSeason = RhinoDoc.ActiveDoc?.Objects.FindId(Id) is VegetationElement vegetationElement
				? vegetationElement.ActiveSeason
				: (TreeSeason?)null;
			return sceneMesh;
		}
		return GetRhinoObjectMesh(Id);
	}

	internal static string DescribeRhinoObject(RhinoObject rhinoObject)
	{
		if (rhinoObject is null)
		{
			return "unknown Rhino object";
		}
		string objectName = rhinoObject.Attributes?.Name;
		if (string.IsNullOrWhiteSpace(objectName))
		{
			objectName = rhinoObject.ObjectType.ToString();
		}

		string layerPath = null;
		RhinoDoc doc = RhinoDoc.ActiveDoc;
		if (doc is not null && rhinoObject.Attributes is not null)
		{
			int layerIndex = rhinoObject.Attributes.LayerIndex;
			if (layerIndex >= 0 && layerIndex < doc.Layers.Count)
			{
				layerPath = doc.Layers[layerIndex]?.FullPath;
			}
		}
		// Gives, for example, 'Wall' (Extrusion, <id>, layer 'Site::Walls'); the layer part is
		// omitted when there is no active document, the layer index is out of range, or the path
		// is blank.
		return string.IsNullOrWhiteSpace(layerPath)
			? $"'{objectName}' ({rhinoObject.ObjectType}, {rhinoObject.Id})"
			: $"'{objectName}' ({rhinoObject.ObjectType}, {rhinoObject.Id}, layer '{layerPath}')";
	}

	protected Mesh GetRhinoObjectMesh(Guid objectId)
	{
		RhinoObject rhinoObject = RhinoDoc.ActiveDoc?.Objects.Find(objectId);
		if (rhinoObject is null)
		{
			throw new InvalidOperationException($"Rhino object {objectId} was not found in the active document.");
		}

		// The season is recorded before extraction, so it has already changed when the method
		// throws for a missing or empty render mesh.
		SourceTreeSeason = rhinoObject is VegetationElement vegetationElement
			? vegetationElement.ActiveSeason
			: null;
		Mesh mesh = rhinoObject.ExtractRenderMesh();
		if (mesh is null)
		{
			throw new InvalidOperationException($"Object {DescribeRhinoObject(rhinoObject)} did not produce a render mesh.");
		}
		if (mesh.Faces.Count == 0)
		{
			throw new InvalidOperationException($"Object {DescribeRhinoObject(rhinoObject)} produced an empty render mesh.");
		}
		return mesh;
	}

	/// <summary>
	/// This method is used to add user data to the mesh, marking its visibility in analysis and indicating whether it is part of the base mesh.
	/// </summary>
	/// <param name="membership">The grouping ID of the base mesh or device it belongs to.</param>
	/// <param name="isBaseMesh">A flag indicating whether the mesh is the base mesh or a device mesh.</param>
	public void AddUserData(Guid membership, bool isBaseMesh)
	{
		var vis = true;
		var membershipParam = membership;
		var isBaseMeshParam = isBaseMesh;
		var obj = RhinoDoc.ActiveDoc?.Objects.Find(Id);
		// With no matching document object, no user data is created and any earlier
		// _objectUserData stays as it was.
		if (obj is null)
		{
			return;
		}
		_objectUserData = new SyrarixObjectUserData
		{
			Visible = vis,
			Membership = membershipParam,
			IsBaseMesh = isBaseMeshParam
		};
		obj.UserData.Add(_objectUserData);
	}

	/// <summary>
	/// This method updates the visibility state of the mesh in the analysis. The state is always recorded on the mesh, and the user data is updated as well if it exists.
	/// </summary>
	/// <param name="visible">The visibility state to be set for the mesh. True indicates that the mesh should be visible in the analysis, while false indicates that it should be hidden.</param>
	public void SetUserDataVisibility(bool visible)
	{
		IsVisibleInAnalysis = visible;
		if (_objectUserData is not null)
		{
			_objectUserData.Visible = visible;
		}
	}

	/// <summary>
	/// This method removes the user data associated with the mesh from the Rhino document.
	/// </summary>
	public void RemoveUserData()
	{
		var rhinoObj = RhinoDoc.ActiveDoc.Objects.Find(Id);
		// Only the instance recorded by the last successful AddUserData is removed.
		rhinoObj?.UserData.Remove(_objectUserData);
	}
}
