/*
 * Declares a private nested enum naming five kinds for the panel's edit-scene tabs.
 */
namespace syrarix.UI;

public partial class SyrarixPanel : System.Windows.Controls.UserControl
{
    enum EditSceneTabKind
    {
        None,
        Terrain,
        Vegetation,
        PointCloud,
        Mixed
    }
}
