/*
 * Binary serialization contract; Read must consume fields in the order Write emits them.
 */
using System.IO;

namespace Lanralin.Core
{
    public interface IHubObject
    {
        void Write(BinaryWriter bw);

        void Read(BinaryReader br);
    }
}
