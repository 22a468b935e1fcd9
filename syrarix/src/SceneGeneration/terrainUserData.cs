/*
 * Rhino user data that marks an object as a terrain; it writes only a version 1.0 chunk and reads
 * back successfully only when the major version is 1.
 */
using System.Runtime.InteropServices;
using Rhino.DocObjects.Custom;

namespace syrarix.SceneGeneration;

[Guid("C5D7A8B4-37F7-48B5-9C0F-9F8C2EA5B366")]
public sealed class TerrainUserData : UserData
{
    public override string Description => "Syrarix Terrain";

    public override bool ShouldWrite => true;

    protected override bool Write(Rhino.FileIO.BinaryArchiveWriter archive)
    {
        archive.Write3dmChunkVersion(1, 0);
        return true;
    }

    protected override bool Read(Rhino.FileIO.BinaryArchiveReader archive)
    {
        archive.Read3dmChunkVersion(out int major, out _);
        return major == 1;
    }
}
