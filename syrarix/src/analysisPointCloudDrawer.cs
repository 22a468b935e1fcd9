/*
 * Draws the points of one or more analysis meshes as small round black dots, using a shader built
 * on first use. Each mesh supplies its own vertex array, which is drawn under that mesh's display
 * transform with depth testing on. The vertex shader pulls points slightly toward the camera so
 * they pass the LEQUAL depth test against the surface they lie on.
 */
using System;
using System.Collections.Generic;
using OpenGL;
using Rhino.Display;
using Rhino.Geometry;

namespace syrarix;

internal static class AnalysisPointCloudDrawer
{
  const float BasePointSize = 2.0f;
  const uint GL_POINT_SPRITE = 0x8861;

  /// <summary>
  /// Set on the first compile attempt so a failed compile isn't retried every frame; _programId
  /// stays 0 in that case.
  /// </summary>
  static bool _shaderAttempted;
  static uint _programId;

  /// <summary>
  /// Scaling eye-space coordinates by 0.997 moves points 0.3% closer to the camera; a projection
  /// [3][3] entry near 0 marks a perspective matrix.
  /// </summary>
  const string VertexShader = """

#version 120

const float DepthBiasScale = 0.997;

void main()
{
    vec4 eye = gl_ModelViewMatrix * gl_Vertex;
    if (abs(gl_ProjectionMatrix[3][3]) < 0.5)
        eye.xyz *= DepthBiasScale; // perspective: along the view ray, screen position unchanged
    else
        eye.z *= DepthBiasScale;   // parallel: straight toward the camera

    gl_Position = gl_ProjectionMatrix * eye;
}
""";

  /// <summary>
  /// Maps the sprite coordinate to -1..1 and discards fragments outside the unit circle, turning
  /// square points into discs.
  /// </summary>
  const string FragmentShader = """

#version 120

void main()
{
    vec2 sprite = gl_PointCoord * 2.0 - 1.0;
    if (dot(sprite, sprite) > 1.0)
        discard;

    gl_FragColor = vec4(0.0, 0.0, 0.0, 1.0);
}
""";

  public static void Draw(DrawEventArgs e, AnalysisMesh analysisMesh)
  {
    DrawCore(e, analysisMesh, null);
  }

  public static void Draw(DrawEventArgs e, List<AnalysisMesh> analysisMeshes)
  {
    if (analysisMeshes is null || analysisMeshes.Count == 0)
      return;
    DrawCore(e, null, analysisMeshes);
  }

  static void DrawCore(DrawEventArgs e, AnalysisMesh singleMesh, List<AnalysisMesh> meshes)
  {
    var display = e?.Display;
    if (display is null || singleMesh is null && meshes is null)
      return;
    if (!GLWrapper.IsAvailable || !EnsureShader())
      return;

    using var clipScope = new DisplayPipelineClipScope(display, true);
    display.PushDepthTesting(true);
    display.PushDepthWriting(true);
    try
    {
      using var state = new OpenGLStateScope(true);
      using var clipPlanes = new OpenGLClippingPlaneScope(e);
      GLWrapper.glMatrixMode(GLWrapper.GL_PROJECTION);
      GLWrapper.glLoadMatrixf(display.GetOpenGLCameraToClip());
      // LEQUAL lets biased points draw where their depth equals the surface depth.
      GLWrapper.glDepthFunc(GLWrapper.GL_LEQUAL);
      try
      {
        GLWrapper.glEnable(GL_POINT_SPRITE);
        // 2 pixels scaled by DPI and never below 1; for example, a scale of 1.5 gives 3.
        GLWrapper.glPointSize(GetPointSize(display));
        GLWrapper.glUseProgram(_programId);
        if (singleMesh is not null)
          DrawMeshPoints(display, singleMesh);
        if (meshes is not null)
        {
          foreach (var analysisMesh in meshes)
            DrawMeshPoints(display, analysisMesh);
        }
      }
      finally
      {
        GLWrapper.glBindVertexArray(0);
        GLWrapper.glUseProgram(0);
      }
    }
    finally
    {
      display.PopDepthWriting();
      display.PopDepthTesting();
    }
  }

  static void DrawMeshPoints(DisplayPipeline pipeline, AnalysisMesh analysisMesh)
  {
    var buffers = analysisMesh?.GetDisplayPointBuffers();
    if (buffers is null || buffers.VaoId == 0 || buffers.PointCount <= 0)
      return;

    // The model-view matrix is loaded after this push, so each mesh is drawn with its own
    // transform.
    pipeline.PushModelTransform(analysisMesh.ComposeDisplayTransform(Transform.Identity));
    try
    {
      GLWrapper.glMatrixMode(GLWrapper.GL_MODELVIEW);
      GLWrapper.glLoadMatrixf(pipeline.GetOpenGLWorldToCamera(true));
      GLWrapper.glBindVertexArray(buffers.VaoId);
      GLWrapper.glDrawArrays(GLWrapper.GL_POINTS, 0, buffers.PointCount);
    }
    finally
    {
      GLWrapper.glBindVertexArray(0);
      pipeline.PopModelTransform();
    }
  }

  static float GetPointSize(DisplayPipeline display)
  {
    return Math.Max(1.0f, BasePointSize * display.DpiScale);
  }

  /// <summary>
  /// Returns the cached program when one exists; otherwise it compiles only once.
  /// </summary>
  static bool EnsureShader()
  {
    if (_programId > 0)
      return true;
    if (_shaderAttempted)
      return false;

    _shaderAttempted = true;
    var program = OpenGLPipeline.CompileProgram(VertexShader, FragmentShader, null);
    if (program is null || program.Id == 0)
      return false;

    _programId = program.Id;
    return true;
  }
}
