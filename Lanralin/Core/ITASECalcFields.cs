/*
 * Defines a contract for trade records written to a BinaryWriter and read back through a provider
 * and BinaryReader, plus feed-client error kinds.
 */
using System.IO;
using Lanralin.Core;
using TaltaVan;
using TaltaVan.Types;

namespace Lanralin.Core
{
    interface IK300SaveableTradeInfo
    {
        void Write(BinaryWriter bw);
        bool Read(ILanralinDataProvider provider, BinaryReader br, int count);
        int MessageNum { get; }
    }
}

namespace Lanralin.Core.K300
{
    public enum TaFeedClinentError
    {
        TimeOut,
        NoMoreData,
        Disconnected
    }
}
