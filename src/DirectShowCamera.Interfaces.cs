using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace BribeTor;

internal sealed partial class DirectShowCamera
{
    /// <summary>
    /// The capture source filter bound from a device moniker. The camera only hands it to the
    /// graph and the capture graph builder and calls none of its members, so none is declared.
    /// </summary>
    [ComImport, Guid("56a86895-0ad4-11ce-b03a-0020af0ba770"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IBaseFilter
    {
    }

    /// <summary>
    /// The device enumeration, one moniker per call. Declared here in place of the framework's
    /// IEnumMoniker, whose array of monikers Mono leaves unfilled; Next is its first slot and the
    /// only member called.
    /// </summary>
    [ComImport, Guid("00000102-0000-0000-c000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IEnumMoniker
    {
        [PreserveSig]
        int Next(int count, out IMoniker moniker, nint fetched);
    }
}
