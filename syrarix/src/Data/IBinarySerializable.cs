/*
 * Lets a type write itself to, and read itself from, a Rhino binary archive.
 */
using Rhino.FileIO;

namespace syrarix.Data
{
    public interface IBinarySerializable
    {
        void Write(BinaryArchiveWriter archive);
        void Read(BinaryArchiveReader archive);
    }
}
