/*
 * Holds a job block as raw bytes made of 12-byte records. LastOpcode reads the final record's
 * first two bytes big-endian and needs at least 12 bytes.
 */
using System.Buffers.Binary;

namespace BribeTor;

internal sealed record MetalmasterJobBlock(
    MetalmasterJobBlockKind Kind,
    ReadOnlyMemory<byte> Bytes,
    TimeSpan ExpectedDuration)
{
    public int RecordCount => Bytes.Length / 12;

    public ushort LastOpcode
    {
        get
        {
            return BinaryPrimitives.ReadUInt16BigEndian(
                Bytes.Span[^12..]);
        }
    }

    public bool CompletesMark => Kind == MetalmasterJobBlockKind.Geometry && LastOpcode == 0x0205;
}
