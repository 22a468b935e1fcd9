/*
 * Two 32-bit pixel channel orders: Bgra32 is zero, Rgba32 is one.
 */
namespace syrarix
{
    enum AnalysisBakePixelOrder
    {
        Bgra32 = 0,
        Rgba32 = 1,
    }
}
