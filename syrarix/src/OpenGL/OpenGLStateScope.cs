/*
 * Saves part of the fixed-function and shader GL state when constructed and writes it back on
 * Dispose, so drawing code can change that state inside a using block without the changes leaking
 * into the host's rendering. The constructor reads each value through GLWrapper queries and
 * optionally pushes the projection and modelview matrices. Dispose pops those matrices, then
 * restores the texture units, the capabilities, the matrix mode and the program. Construction and
 * disposal both act on whichever context is current, so they must run with the same context
 * current.
 */
namespace OpenGL
{
    /// <summary>
    /// Captures the GL state we touch (blend func, depth func/mask, cull mode, matrix
    /// mode, polygon mode/offset, current color, point size, line width, line smooth hint,
    /// enabled caps, the first texture units and the current program) plus the current
    /// matrix stacks on construction, and restores them on dispose.
    /// </summary>
    internal sealed class OpenGLStateScope : IDisposable
    {
        private const uint GL_CURRENT_PROGRAM = 0x8B8D;
        private const int TrackedTextureUnits = 4;

        // Reused scratch for the float-valued queries below.
        [ThreadStatic] private static float[] _scratch;

        private readonly bool _active;
        private readonly bool _restoreMatrices;
        private readonly bool _restoreProgram;
        private readonly uint _programId;
        private readonly bool _blend;
        private readonly bool _cullFaceEnabled;
        private readonly bool _depthTest;
        private readonly bool _lighting;
        private readonly bool _lineSmooth;
        private readonly bool _pointSprite;
        private readonly bool _polygonOffsetFill;
        private readonly bool _programPointSize;
        private readonly int _blendSrcRgb;
        private readonly int _blendDstRgb;
        private readonly int _blendSrcAlpha;
        private readonly int _blendDstAlpha;
        private readonly int _depthFunc;
        private readonly int _depthWriteMask;
        private readonly int _cullFaceMode;
        private readonly int _matrixMode;
        private readonly int _lineSmoothHint;
        private readonly int _activeTexture;
        private readonly float _colorR;
        private readonly float _colorG;
        private readonly float _colorB;
        private readonly float _colorA;
        private readonly float _polygonOffsetFactor;
        private readonly float _polygonOffsetUnits;
        private readonly float _pointSize;
        private readonly float _lineWidth;
        private readonly uint _polygonModeFront;
        private readonly uint _polygonModeBack;
        private readonly int _texBinding0;
        private readonly int _texBinding1;
        private readonly int _texBinding2;
        private readonly int _texBinding3;
        private readonly bool _texEnabled0;
        private readonly bool _texEnabled1;
        private readonly bool _texEnabled2;
        private readonly bool _texEnabled3;
        /// <summary>
        /// Guards Dispose so that a second call does not pop the matrix stacks again.
        /// </summary>
        private bool _disposed;

        public OpenGLStateScope(bool restoreMatrices = true)
        {
            // Leaving early keeps every field at its default, including _active, so the scope does
            // nothing on Dispose.
            if (!GLWrapper.EnsureStateScopeSupport())
                return;

            _active = true;
            _restoreMatrices = restoreMatrices;
            // The program is restored only if this query succeeded. A negative id is clamped to 0,
            // which glUseProgram treats as no program.
            _restoreProgram = GLWrapper.TryGetIntegerv(GL_CURRENT_PROGRAM, out int currentProgramId);
            _programId = (uint)(currentProgramId < 0 ? 0 : currentProgramId);
            _blend = GLWrapper.IsEnabled(GLWrapper.GL_BLEND);
            _cullFaceEnabled = GLWrapper.IsEnabled(GLWrapper.GL_CULL_FACE);
            _depthTest = GLWrapper.IsEnabled(GLWrapper.GL_DEPTH_TEST);
            _lighting = GLWrapper.IsEnabled(GLWrapper.GL_LIGHTING);
            _lineSmooth = GLWrapper.IsEnabled(GLWrapper.GL_LINE_SMOOTH);
            _pointSprite = GLWrapper.IsEnabled(GLWrapper.GL_POINT_SPRITE);
            _polygonOffsetFill = GLWrapper.IsEnabled(GLWrapper.GL_POLYGON_OFFSET_FILL);
            _programPointSize = GLWrapper.IsEnabled(GLWrapper.GL_PROGRAM_POINT_SIZE);

            GLWrapper.glGetIntegerv(GLWrapper.GL_BLEND_SRC_RGB, out _blendSrcRgb);
            GLWrapper.glGetIntegerv(GLWrapper.GL_BLEND_DST_RGB, out _blendDstRgb);
            GLWrapper.glGetIntegerv(GLWrapper.GL_BLEND_SRC_ALPHA, out _blendSrcAlpha);
            GLWrapper.glGetIntegerv(GLWrapper.GL_BLEND_DST_ALPHA, out _blendDstAlpha);
            GLWrapper.glGetIntegerv(GLWrapper.GL_DEPTH_FUNC, out _depthFunc);
            GLWrapper.glGetIntegerv(GLWrapper.GL_DEPTH_WRITEMASK, out _depthWriteMask);
            GLWrapper.glGetIntegerv(GLWrapper.GL_CULL_FACE_MODE, out _cullFaceMode);
            // Matrix mode is saved because both the matrix pushes below and Dispose switch modes.
            GLWrapper.glGetIntegerv(GLWrapper.GL_MATRIX_MODE, out _matrixMode);
            GLWrapper.glGetIntegerv(GLWrapper.GL_LINE_SMOOTH_HINT, out _lineSmoothHint);

            // A [ThreadStatic] field has no per-thread initializer, so each thread creates its
            // four-float array here on first use. Later scopes on that thread reuse it. Four
            // floats fit GL_CURRENT_COLOR, the largest query here.
            var scratch = _scratch ??= new float[4];

            GLWrapper.glGetFloatv(GLWrapper.GL_CURRENT_COLOR, scratch);
            _colorR = scratch[0];
            _colorG = scratch[1];
            _colorB = scratch[2];
            _colorA = scratch[3];

            // GL_POLYGON_MODE fills two slots, front then back. The float results are truncated to
            // uint so they can be passed back as enum values.
            GLWrapper.glGetFloatv(GLWrapper.GL_POLYGON_MODE, scratch);
            _polygonModeFront = (uint)scratch[0];
            _polygonModeBack = (uint)scratch[1];

            GLWrapper.glGetFloatv(GLWrapper.GL_POLYGON_OFFSET_FACTOR, scratch);
            _polygonOffsetFactor = scratch[0];

            GLWrapper.glGetFloatv(GLWrapper.GL_POLYGON_OFFSET_UNITS, scratch);
            _polygonOffsetUnits = scratch[0];

            GLWrapper.glGetFloatv(GLWrapper.GL_POINT_SIZE, scratch);
            _pointSize = scratch[0];

            GLWrapper.glGetFloatv(GLWrapper.GL_LINE_WIDTH, scratch);
            _lineWidth = scratch[0];

            // Capturing a unit switches the active texture, so the original unit is read first and
            // made active again afterwards. Without this the caller would be left on unit 3.
            GLWrapper.glGetIntegerv(GLWrapper.GL_ACTIVE_TEXTURE, out _activeTexture);
            _texBinding0 = CaptureTextureUnit(0, out _texEnabled0);
            _texBinding1 = CaptureTextureUnit(1, out _texEnabled1);
            _texBinding2 = CaptureTextureUnit(2, out _texEnabled2);
            _texBinding3 = CaptureTextureUnit(3, out _texEnabled3);
            GLWrapper.glActiveTexture((uint)_activeTexture);

            // With restoreMatrices false, no matrices are pushed and Dispose pops none.
            if (!_restoreMatrices)
                return;

            // glPushMatrix acts on the current matrix mode, so the mode is switched before each
            // push. Each push needs exactly one pop in Dispose, which is why the scope must be
            // disposed.
            GLWrapper.glMatrixMode(GLWrapper.GL_PROJECTION);
            GLWrapper.glPushMatrix();
            GLWrapper.glMatrixMode(GLWrapper.GL_MODELVIEW);
            GLWrapper.glPushMatrix();
        }

        public void Dispose()
        {
            // Returns at once for an inactive scope or a repeated call, which keeps matrix pushes
            // and pops balanced.
            if (_disposed || !_active)
                return;

            _disposed = true;

            // Pops in the reverse order of the pushes. The matrix mode changed here is restored
            // near the end.
            if (_restoreMatrices)
            {
                GLWrapper.glMatrixMode(GLWrapper.GL_MODELVIEW);
                GLWrapper.glPopMatrix();
                GLWrapper.glMatrixMode(GLWrapper.GL_PROJECTION);
                GLWrapper.glPopMatrix();
            }

            GLWrapper.glBlendFuncSeparate((uint)_blendSrcRgb, (uint)_blendDstRgb, (uint)_blendSrcAlpha, (uint)_blendDstAlpha);
            GLWrapper.glDepthFunc((uint)_depthFunc);
            // The saved mask is GL_TRUE or GL_FALSE stored as an integer; any non-zero value
            // becomes 1.
            GLWrapper.glDepthMask((byte)(_depthWriteMask != 0 ? 1 : 0));
            GLWrapper.glCullFace((uint)_cullFaceMode);
            GLWrapper.glPolygonOffset(_polygonOffsetFactor, _polygonOffsetUnits);
            GLWrapper.glColor4f(_colorR, _colorG, _colorB, _colorA);
            GLWrapper.glPointSize(_pointSize);
            GLWrapper.glLineWidth(_lineWidth);
            GLWrapper.glHint(GLWrapper.GL_LINE_SMOOTH_HINT, (uint)_lineSmoothHint);

            // When both faces share a mode, one FRONT_AND_BACK call is enough; otherwise each face
            // is set separately.
            if (_polygonModeFront == _polygonModeBack)
            {
                GLWrapper.glPolygonMode(GLWrapper.GL_FRONT_AND_BACK, _polygonModeFront);
            }
            else
            {
                GLWrapper.glPolygonMode(GLWrapper.GL_FRONT, _polygonModeFront);
                GLWrapper.glPolygonMode(GLWrapper.GL_BACK, _polygonModeBack);
            }

            // Units are restored before the active texture is reset, because RestoreTextureUnit
            // switches units. GL_TEXTURE_2D is enabled per unit, so it is handled there rather
            // than with the caps below.
            RestoreTextureUnit(0, _texBinding0, _texEnabled0);
            RestoreTextureUnit(1, _texBinding1, _texEnabled1);
            RestoreTextureUnit(2, _texBinding2, _texEnabled2);
            RestoreTextureUnit(3, _texBinding3, _texEnabled3);
            GLWrapper.glActiveTexture((uint)_activeTexture);

            SetCap(GLWrapper.GL_BLEND, _blend);
            SetCap(GLWrapper.GL_CULL_FACE, _cullFaceEnabled);
            SetCap(GLWrapper.GL_DEPTH_TEST, _depthTest);
            SetCap(GLWrapper.GL_LIGHTING, _lighting);
            SetCap(GLWrapper.GL_LINE_SMOOTH, _lineSmooth);
            SetCap(GLWrapper.GL_POINT_SPRITE, _pointSprite);
            SetCap(GLWrapper.GL_POLYGON_OFFSET_FILL, _polygonOffsetFill);
            SetCap(GLWrapper.GL_PROGRAM_POINT_SIZE, _programPointSize);
            // Restored after the matrix pops above, which left GL_PROJECTION current.
            GLWrapper.glMatrixMode((uint)_matrixMode);

            // Skipped when the program query failed, which leaves whatever program is bound at
            // this point.
            if (_restoreProgram)
                GLWrapper.glUseProgram(_programId);
        }

        /// <summary>
        /// Makes unit GL_TEXTURE0 + unit active (for example, unit 2 selects GL_TEXTURE0 + 2) and
        /// reads that unit's 2D enable flag and 2D binding. The unit is left active afterwards.
        /// </summary>
        private static int CaptureTextureUnit(int unit, out bool texture2DEnabled)
        {
            GLWrapper.glActiveTexture((uint)(GLWrapper.GL_TEXTURE0 + unit));
            texture2DEnabled = GLWrapper.IsEnabled(GLWrapper.GL_TEXTURE_2D);
            GLWrapper.glGetIntegerv(GLWrapper.GL_TEXTURE_BINDING_2D, out int binding);
            return binding;
        }

        /// <summary>
        /// Mirrors CaptureTextureUnit: binds the saved 2D texture on the given unit and sets its
        /// GL_TEXTURE_2D flag, leaving that unit active.
        /// </summary>
        private static void RestoreTextureUnit(int unit, int binding, bool texture2DEnabled)
        {
            GLWrapper.glActiveTexture((uint)(GLWrapper.GL_TEXTURE0 + unit));
            GLWrapper.glBindTexture(GLWrapper.GL_TEXTURE_2D, (uint)binding);
            SetCap(GLWrapper.GL_TEXTURE_2D, texture2DEnabled);
        }

        private static void SetCap(uint cap, bool enabled)
        {
            if (enabled)
                GLWrapper.glEnable(cap);
            else
                GLWrapper.glDisable(cap);
        }
    }
}
