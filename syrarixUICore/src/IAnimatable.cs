namespace syrarix.UI.Core;

public interface IAnimatable
{
    /// <summary>
    /// Implementations return false once finished so the caller can stop ticking them.
    /// </summary>
    bool UpdateAnimation(float deltaTime); // Returns true if still animating
}
