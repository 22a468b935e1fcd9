/*
 * Lists the analysis engines; Optix is the only member.
 */
namespace syrarix.Data
{
    public enum AnalysisEngine
    {
        Optix
    }
}
