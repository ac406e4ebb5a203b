/*
 * Sends raw bytes to a TopWisdom controller over a WinUSB handle, and forwards the four status
 * reads to TopWisdomInfo with the same handle. Each write sets the out pipe's transfer timeout for
 * the call, writes synchronously, then restores the earlier timeout.
 */
using System;
using System.Runtime.InteropServices;

namespace BribeTor;

sealed class WinUsbTopWisdomJobLink(nint usb) : ITopWisdomJobLink
{
    const byte OutPipe = 0x02;
    const uint PipeTransferTimeout = 0x03;
    const uint WriteTimeoutMs = 3000;

    [DllImport("winusb.dll", SetLastError = true)]
    static extern bool WinUsb_GetPipePolicy(nint handle, byte pipe, uint policy, ref uint size, out uint value);

    [DllImport("winusb.dll", SetLastError = true)]
    static extern bool WinUsb_SetPipePolicy(nint handle, byte pipe, uint policy, uint size, ref uint value);

    [DllImport("winusb.dll", SetLastError = true)]
    static extern bool WinUsb_WritePipe(nint handle, byte pipe, byte[] buffer, uint size,
        out uint transferred, nint overlapped);

    public MachineInfoResult ReadMachineInfo() => TopWisdomInfo.Read(usb);
    public StoredJobsResult ReadStoredJobs() => TopWisdomInfo.ReadJobs(usb);
    public TravelLimitsResult ReadTravelLimits() => TopWisdomInfo.ReadTravelLimits(usb);
    public RunStateResult ReadRunState() => TopWisdomInfo.ReadRunState(usb);

    /// <summary>
    /// Saves the pipe's current timeout first so that the finally block can put it back, even when
    /// the write throws. If setting the new timeout fails, nothing has changed yet, so it throws
    /// before the try.
    /// </summary>
    public void Write(ReadOnlySpan<byte> bytes)
    {
        uint getSize = 4;
        if (!WinUsb_GetPipePolicy(usb, OutPipe, PipeTransferTimeout, ref getSize,
            out uint oldTimeout))
            throw PipeError("Could not read the USB write policy");

        uint newTimeout = WriteTimeoutMs;
        if (!WinUsb_SetPipePolicy(usb, OutPipe, PipeTransferTimeout, 4, ref newTimeout))
            throw PipeError("Could not set the USB write timeout");

        try
        {
            // WinUsb_WritePipe takes a managed array, so the span is copied. A zero overlapped
            // pointer makes the call block until it finishes or times out.
            byte[] data = bytes.ToArray();
            if (!WinUsb_WritePipe(usb, OutPipe, data, (uint)data.Length,
                out uint transferred, nint.Zero))
                throw PipeError("The controller USB write failed");
            // A short count is treated as a failure and is not retried.
            if (transferred != (uint)data.Length)
                throw new System.IO.IOException("Windows reported a partial USB write.");
        }
        finally
        {
            WinUsb_SetPipePolicy(usb, OutPipe, PipeTransferTimeout, 4, ref oldTimeout);
        }
    }

    /// <summary>
    /// Must run straight after the failing WinUSB call, because SetLastError keeps only the latest
    /// error code.
    /// </summary>
    static System.IO.IOException PipeError(string operation)
    {
        var inner = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        return new System.IO.IOException($"{operation}. {inner.Message}", inner);
    }
}
