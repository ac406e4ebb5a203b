/*
 * Maps the raw run flags to a state: no flags gives Unknown, bit 0 clear gives Idle, bit 0 set
 * with bit 1 clear gives Working, both set gives Paused.
 */
namespace BribeTor;

public sealed class RunStateResult : UsbReadResult
{
    public bool Success => State != TopWisdomRunState.Unknown;

    public uint? RawFlags { get; internal set; }

    public TopWisdomRunState State
    {
        get
        {
            if (RawFlags is not { } flags)
                return TopWisdomRunState.Unknown;
            if ((flags & 1) == 0)
                return TopWisdomRunState.Idle;
            if ((flags & 2) == 0)
                return TopWisdomRunState.Working;
            return TopWisdomRunState.Paused;
        }
    }
}
