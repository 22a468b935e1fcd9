/*
 * Decides from a process-wide face count whether vegetation may draw detailed wires. Callers set
 * or clear the scene total, then query with their own face count as the fallback.
 */
namespace syrarix.SceneGeneration
{
    internal static class VegetationWireBudget
    {
        public const int DetailedWireFaceLimit = 200000;
        private static int _sceneFaceCount;
        private static bool _sceneFaceCountKnown;

        public static int SceneFaceCount => _sceneFaceCountKnown ? _sceneFaceCount : -1;

        public static void SetSceneFaceCount(int faceCount)
        {
            _sceneFaceCount = faceCount < 0 ? 0 : faceCount;
            _sceneFaceCountKnown = true;
        }

        public static void ClearSceneFaceCount()
        {
            _sceneFaceCount = 0;
            _sceneFaceCountKnown = false;
        }

        public static bool AllowsDetailedWires(int ownFaceCount)
        {
            // Once the scene total is known, it overrides the caller's count; the limit is
            // inclusive.
            int faceCount = _sceneFaceCountKnown ? _sceneFaceCount : ownFaceCount;
            return faceCount <= DetailedWireFaceLimit;
        }
    }
}
