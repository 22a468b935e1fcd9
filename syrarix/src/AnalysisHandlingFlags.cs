/*
 * These are combinable bit flags. Default is 2+4+8 = 14, which sets every modification bit but
 * leaves ObjectSelection clear.
 */
using System;

namespace syrarix
{
    [Flags]
    enum AnalysisHandlingFlags
    {
        None = 0,
        ObjectSelection = 1,
        ObjectModification = 2,
        ObjectAttributesModification = 4,
        LayerModification = 8,
        Default = ObjectModification + ObjectAttributesModification + LayerModification,
    }
}
