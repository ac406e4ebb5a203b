/*
 * Reads configuration and status values from a controller through an already-open WinUSB interface
 * handle. Each public Read method hands its exchange to WithPipeTimeouts, which applies short
 * write and read timeouts to the two pipes and restores the earlier ones afterwards. Inside, most
 * requests are built from four-byte register entries, with the address split into two 7-bit halves
 * that are each XORed with 99. The request goes out on pipe 0x02, then 64-byte packets from pipe
 * 0x82 are appended to a 2048-byte buffer, and the buffer is rescanned from the start after each
 * packet until the needed records appear or a deadline passes. Replies carry numbers as five
 * big-endian 7-bit bytes, and outcomes are reported through Finish as a Status string and a
 * Message.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace BribeTor
{
	/// <summary>Reads the small subset of TopWisdom information that can be retrieved safely.</summary>
	public static class TopWisdomInfo
	{
		/// <summary>
		/// Register addresses fit in 14 bits: requests send the high and low 7-bit halves
		/// separately, and the parsers rebuild the address as (high &lt;&lt; 7) | low from the
		/// unmasked halves in the reply.
		/// </summary>
		private const ushort FocusEquipmentRegister = 1;
		private const ushort FocalLengthRegister = 23;

		private const ushort FocusModeRegister = 903;
		private const ushort MaterialThicknessRegister = 904;
		private const ushort FocusZAxisFlagsRegister = 64;
		private const ushort FocusUAxisFlagsRegister = 80;

		// OUT 0x02 carries host requests and IN 0x82 returns values.
		private const byte RequestPipe = 0x02;
		private const byte ResponsePipe = 0x82;
		/// <summary>
		/// Sent as the second byte of each entry and XORed into both address halves; register 767
		/// (high 5, low 127) goes out as B7 63 66 1C.
		/// </summary>
		private const byte RequestMask = 99;
		/// <summary>
		/// Its reply holds a NUL-terminated printable ASCII string rather than a five-byte number,
		/// so ParseResponse handles it before the numeric path.
		/// </summary>
		private const ushort FirmwareRegister = 767;

		// Policy values are milliseconds; PIPE_TRANSFER_TIMEOUT.
		private const uint PipeTransferTimeout = 3;
		/// <summary>
		/// These apply only during one exchange. A response read that times out makes ReadPacket
		/// return 0, so ResponseDeadlineMs allows roughly ten empty 250 ms waits.
		/// </summary>
		private const uint WriteTimeoutMs = 500;
		private const uint ReadTimeoutMs = 250;
		private const int ResponseDeadlineMs = 2500;
		/// <summary>
		/// Loops accept another 64-byte packet only while at most 1984 bytes are stored, so a full
		/// packet always fits.
		/// </summary>
		private const int MaximumResponseBytes = 2048;
		/// <summary>
		/// A firmware string longer than this, or one whose NUL lies beyond it, is never accepted.
		/// </summary>
		private const int MaximumFirmwareCharacters = 96;

		// Each stored-job record is requested only after the previous one arrives. At most
		// 500 are accepted; one more request detects a longer list or the terminator.
		private const int JobListDeadlineMs = 8000;
		private const int MaximumStoredJobs = 500;
		/// <summary>
		/// Up to 128 name bytes before the NUL are accepted; a longer name makes TryParseJobName
		/// throw.
		/// </summary>
		private const int MaximumJobNameBytes = 128;

		// Win32 errors reported when a pipe transfer times out.
		private const int ErrorSemTimeout = 121;
		private const int ErrorTimeout = 1460;
		/// <summary>
		/// These three addresses are below 128, so their high half is zero and BuildTravelRequest
		/// sends it as 0 XOR 99, which is simply RequestMask.
		/// </summary>
		private const byte ProtectionRegister = 4;
		private const byte XTravelRegister = 38;
		private const byte YTravelRegister = 54;
		/// <summary>
		/// 545 splits into high 4 and low 33, so a reply for it carries D4 01 04 21 before the
		/// value bytes.
		/// </summary>
		private const ushort XPositionRegister = 545;
		private const ushort YPositionRegister = 561;
		private const ushort XUserOriginRegister = 546;
		private const ushort YUserOriginRegister = 562;
		private const ushort XAxisFlagsRegister = 32;
		private const ushort YAxisFlagsRegister = 48;
		// Leading byte of the controller's run-state reply.
		private const byte RunStateReplyHeader = 206;

		/// <summary>
		/// SetLastError keeps the failing call's code available to Marshal.GetLastWin32Error, which
		/// ReadPacket and UsbError read.
		/// </summary>
		[DllImport("winusb.dll", SetLastError = true)]
		private static extern bool WinUsb_GetPipePolicy(nint usb, byte pipe, uint policy, ref uint length, out uint value);
		[DllImport("winusb.dll", SetLastError = true)]
		private static extern bool WinUsb_SetPipePolicy(nint usb, byte pipe, uint policy, uint length, ref uint value);
		[DllImport("winusb.dll", SetLastError = true)]
		private static extern bool WinUsb_WritePipe(nint usb, byte pipe, byte[] buffer, uint length, out uint transferred, nint overlapped);
		[DllImport("winusb.dll", SetLastError = true)]
		private static extern bool WinUsb_ReadPipe(nint usb, byte pipe, [Out] byte[] buffer, uint length, out uint transferred, nint overlapped);
		/// <summary>
		/// DecodeJobName uses this to turn stored-job name bytes into text.
		/// </summary>
		[DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern int MultiByteToWideChar(uint codePage, uint flags, byte[] input, int inputLength, [Out] char[] output, int outputLength);

		// Reads and decodes the current material thickness and focus settings.
		public static TopWisdomFocusConfigResult ReadFocusConfig(nint usb)
		{
			TopWisdomFocusConfigResult result = new TopWisdomFocusConfigResult();
			return WithPipeTimeouts(usb, result, () =>
			{
				// SendRequest has already recorded the failure status, so the result is returned
				// without reading.
				if (!SendRequest(usb, BuildFocusConfigRequest(), result)) { return result; }
				Stopwatch timer = Stopwatch.StartNew();
				byte[] packet = new byte[64];
				byte[] response = new byte[MaximumResponseBytes];
				// Stop before the next packet could overflow the response buffer.
				while (timer.ElapsedMilliseconds < ResponseDeadlineMs &&
					result.ResponseByteCount <= response.Length - packet.Length)
				{
					int read = ReadPacket(usb, packet, result);
					if (read < 0) { return result; }
					if (read == 0) { continue; }
					// ReadPacket has already added read to ResponseByteCount, so subtracting it
					// gives the offset where this packet starts.
					Buffer.BlockCopy(packet, 0, response, result.ResponseByteCount - read, read);
					ParseFocusConfig(response, result.ResponseByteCount, result);
					// The method returns early only once Success holds and the thickness and both
					// axis flags are decoded; the equipment flags, mode and focal length may still
					// be unset at that point.
					if (result.Success && result.MaterialThicknessMillimeters.HasValue &&
						result.ZAxisFlags.HasValue && result.UAxisFlags.HasValue)
					{ return Finish(result, "Received", "The controller returned its focus and auxiliary axis configuration."); }
				}
				// With no bytes at all the status is Timeout; if any bytes arrived it is
				// PartialResponse, even when none of them decoded.
				return Finish(result, result.ResponseByteCount == 0 ? "Timeout" : "PartialResponse",
					"The controller did not return every focus and auxiliary axis setting.");
			});
		}

		/// <summary>
		/// Builds six entries with no trailing 0xAD byte, unlike BuildRequest.
		/// </summary>
		private static byte[] BuildFocusConfigRequest()
		{
			ushort[] registers = { FocusEquipmentRegister, FocusModeRegister, FocalLengthRegister,
				MaterialThicknessRegister, FocusZAxisFlagsRegister, FocusUAxisFlagsRegister };
			byte[] request = new byte[registers.Length * 4];
			for (int i = 0; i < registers.Length; i++)
			{
				ushort address = registers[i];
				int offset = i * 4;
				// 183 is 0xB7, the same entry header that BuildRequest uses.
				request[offset] = 183; request[offset + 1] = RequestMask;
				request[offset + 2] = (byte)((address >> 7) ^ RequestMask);
				request[offset + 3] = (byte)((address & 127) ^ RequestMask);
			}
			return request;
		}

		private static void ParseFocusConfig(byte[] response, int length, TopWisdomFocusConfigResult result)
		{
			// A five-byte 7-bit value occupies nine bytes, including the header and register.
			for (int i = 0; i + 9 <= length; i++)
			{
				// 212 is 0xD4; both address bytes must be 7-bit or this position is not a record
				// start.
				if (response[i] != 212 || response[i + 1] != 1 || ((response[i + 2] | response[i + 3]) > 127)) { continue; }
				uint value = 0;
				bool valid = true;
				for (int j = i + 4; j < i + 9; j++)
				{
					byte b = response[j];
					if (b > 127) { valid = false; break; }
					// Big-endian base 128: the bytes 0 0 24 53 0 give 24*16384 + 53*128 = 400000.
					value = (value << 7) | b;
				}
				if (!valid) { continue; }
				switch ((ushort)((response[i + 2] << 7) | response[i + 3]))
				{
					case FocusEquipmentRegister: result.EquipmentFlags = value; break;
					case FocusModeRegister: result.FocusMode = value; break;
					// Values are in thousandths, so 400000 becomes 400.0; the int cast makes a
					// value with the top bit set come out negative.
					case FocalLengthRegister: result.FocalLengthMillimeters = (int)value / 1000.0; break;
					case MaterialThicknessRegister: result.MaterialThicknessMillimeters = (int)value / 1000.0; break;
					case FocusZAxisFlagsRegister: result.ZAxisFlags = value; break;
					case FocusUAxisFlagsRegister: result.UAxisFlags = value; break;
				}
				// Together with the loop's own increment, this moves past the whole nine-byte
				// record. Each packet triggers a full rescan, so a later record for the same
				// register overwrites the earlier value.
				i += 8;
			}
		}

		/// <summary>Sends the read request and decodes the response packets that arrive before the deadline.</summary>
		public static MachineInfoResult Read(nint usb)
		{
			MachineInfoResult result = new MachineInfoResult();
			// If the write fails, the result already carries its status and is returned without a
			// read.
			return WithPipeTimeouts(usb, result, () =>
				SendRequest(usb, BuildRequest(), result) ? ReadResponse(usb, result) : result);
		}

		/// <summary>Reads the controller's current stored-job list.</summary>
		public static StoredJobsResult ReadJobs(nint usb)
		{
			StoredJobsResult result = new StoredJobsResult();
			return WithPipeTimeouts(usb, result, () => ReadJobList(usb, result));
		}

		private static T WithPipeTimeouts<T>(nint usb, T result, Func<T> exchange)
			where T : UsbReadResult
		{
			// A zero handle or -1 (INVALID_HANDLE_VALUE) is reported as Unavailable before any
			// WinUSB call.
			if (usb == nint.Zero || usb == (nint)(-1))
			{ return Finish(result, "Unavailable", "The controller's WinUSB interface is not open."); }
			if (!GetTimeout(usb, RequestPipe, out uint priorWrite) ||
				!GetTimeout(usb, ResponsePipe, out uint priorRead))
			{
				// Do not overwrite one policy before the other has been read for restoration.
				return UsbError(result, "Could not read the controller's USB timeout policy");
			}
			// These flags make the finally block restore only the policies that were actually
			// changed, even if exchange throws.
			bool writeApplied = false, readApplied = false;
			try
			{
				writeApplied = SetTimeout(usb, RequestPipe, WriteTimeoutMs);
				if (!writeApplied) { return UsbError(result, "Could not set a bounded USB write timeout"); }
				readApplied = SetTimeout(usb, ResponsePipe, ReadTimeoutMs);
				if (!readApplied) { return UsbError(result, "Could not set a bounded USB read timeout"); }
				return exchange();
			}
			finally
			{
				// Policies are restored in the reverse order they were set. A failed restore is
				// neither checked nor reported in result.
				if (readApplied) { SetTimeout(usb, ResponsePipe, priorRead); }
				if (writeApplied) { SetTimeout(usb, RequestPipe, priorWrite); }
			}
		}

		/// <summary>
		/// Returns false after recording UsbError for a failed call or IncompleteWrite for a short
		/// one; callers then return the result as it stands.
		/// </summary>
		private static bool SendRequest(nint usb, byte[] request, UsbReadResult result)
		{
			// A zero overlapped pointer makes this a synchronous write, bounded by the write
			// timeout set in WithPipeTimeouts.
			if (!WinUsb_WritePipe(usb, RequestPipe, request, (uint)request.Length,
				out uint transferred, nint.Zero))
			{ UsbError(result, "The controller's USB read request could not be sent"); return false; }
			else if (transferred != (uint)request.Length)
			{ Finish(result, "IncompleteWrite", "Windows reported an incomplete USB read request."); return false; }
			return true;
		}

		private static byte[] BuildRequest()
		{
			// Each register request is 0xB7, the mask 99, and the address's high and low
			// seven bits masked with 99.
			// The extra byte holds the trailing request byte.
			byte[] request = new byte[RequestedRegisters.Length * 4 + 1];
			for (int i = 0; i < RequestedRegisters.Length; i++)
			{
				ushort address = RequestedRegisters[i];
				int offset = i * 4;
				request[offset] = 0xb7;
				request[offset + 1] = RequestMask;
				request[offset + 2] = (byte)((address >> 7) ^ RequestMask);
				request[offset + 3] = (byte)((address & 0x7f) ^ RequestMask);
			}
			// 0xAD is also the whole run-state request that ReadRunState sends. With seven
			// registers the array is 29 bytes.
			request[request.Length - 1] = 0xad;
			return request;
		}

		private static MachineInfoResult ReadResponse(nint usb, MachineInfoResult result)
		{
			byte[] packet = new byte[64];
			byte[] response = new byte[MaximumResponseBytes];
			Stopwatch timer = Stopwatch.StartNew();

			while (timer.ElapsedMilliseconds < ResponseDeadlineMs &&
				result.ResponseByteCount <= response.Length - packet.Length)
			{
				int read = ReadPacket(usb, packet, result);
				if (read < 0) { return result; }
				if (read == 0) { continue; }
				Buffer.BlockCopy(packet, 0, response, result.ResponseByteCount - read, read);
				ParseResponse(response, result.ResponseByteCount, result);
				// Success only means Firmware is set, so the loop ends as soon as the firmware
				// record is decoded, even if some numeric registers are still missing.
				if (result.Success) { return Finish(result, "Received", "The controller responded with its firmware version."); }
			}
			// Fallback statuses in order: numeric values but no firmware, then bytes with nothing
			// recognized, then silence.
			if (result.NumericValues.Count > 0) { return Finish(result, "PartialResponse", "The controller answered, but its firmware record did not arrive."); }
			if (result.ResponseByteCount > 0) { return Finish(result, "UnrecognizedResponse", "The controller returned USB data without a recognized information record."); }
			return Finish(result, "Timeout", "The controller did not answer the information request before the USB timeout.");
		}

		/// <summary>
		/// Requests one index at a time, starting at 0, and treats the first empty name as the end
		/// of the list.
		/// </summary>
		private static StoredJobsResult ReadJobList(nint usb, StoredJobsResult result)
		{
			Stopwatch timer = Stopwatch.StartNew();
			byte[] packet = new byte[64];
			byte[] response = new byte[MaximumResponseBytes];

			// Runs from index 0 to 500 inclusive: indexes 0 to 499 can be stored, and a non-empty
			// name at 500 ends the loop as LimitReached.
			for (int index = 0; index <= MaximumStoredJobs; index++)
			{
				if (timer.ElapsedMilliseconds >= JobListDeadlineMs)
				{ return JobListTimeout(result, index); }
				if (!SendRequest(usb, BuildJobRequest(index), result)) { return result; }

				string storedName = null;
				int length = 0;
				// Each index gets up to 2500 ms but never goes past the 8000 ms list deadline; at
				// 6500 ms elapsed it waits only until 8000.
				long deadline = Math.Min(timer.ElapsedMilliseconds + ResponseDeadlineMs, JobListDeadlineMs);
				// length restarts at 0 for each index, so older bytes in the shared buffer are
				// overwritten and not rescanned, while ResponseByteCount keeps growing across
				// indexes.
				while (timer.ElapsedMilliseconds < deadline && length <= response.Length - packet.Length)
				{
					int read = ReadPacket(usb, packet, result);
					if (read < 0) { return result; }
					if (read == 0) { continue; }
					Buffer.BlockCopy(packet, 0, response, length, read);
					length += read;
					try
					{
						// A FormatException carries its reason text into Message with the
						// UnrecognizedResponse status.
						if (TryParseJobName(response, length, out storedName)) { break; }
					}
					catch (FormatException ex)
					{ return Finish(result, "UnrecognizedResponse", ex.Message); }
				}
				// No complete name: if bytes arrived the status is UnrecognizedResponse, and if
				// nothing arrived it is a timeout.
				if (storedName == null)
				{
					if (length > 0)
					{ return Finish(result, "UnrecognizedResponse", "The controller did not send a complete name for stored job index " + index + "."); }
					return JobListTimeout(result, index);
				}
				if (storedName.Length == 0)
				{ return Finish(result, "Received", "The controller returned its complete stored-job list."); }
				if (index == MaximumStoredJobs) { break; }
				result.Jobs.Add(new StoredJob { Index = index, StoredName = storedName, DisplayName = JobDisplayName(storedName) });
			}
			return Finish(result, "LimitReached", "The controller reported more than " + MaximumStoredJobs + " stored jobs.");
		}

		/// <summary>
		/// Header 0x82 0x62, then the index halves XORed with 99; index 5 gives 82 62 63 66.
		/// </summary>
		private static byte[] BuildJobRequest(int index)
		{
			return new byte[]
			{
				0x82, 0x62, (byte)((index >> 7) ^ RequestMask), (byte)((index & 0x7f) ^ RequestMask)
			};
		}

		private static StoredJobsResult JobListTimeout(StoredJobsResult result, int index)
		{
			// Timeout if no job has been collected yet, otherwise PartialResponse, which keeps the
			// jobs already added.
			return Finish(result, result.Jobs.Count == 0 ? "Timeout" : "PartialResponse",
				"The controller did not answer the stored-job list request for index " + index + " before the USB timeout.");
		}

		/// <summary>
		/// Returns the bytes read and adds them to ResponseByteCount, returns 0 on a pipe timeout
		/// so callers keep waiting, or returns -1 after recording UsbError so callers return at
		/// once.
		/// </summary>
		private static int ReadPacket(nint usb, byte[] packet, UsbReadResult result)
		{
			if (WinUsb_ReadPipe(usb, ResponsePipe, packet, (uint)packet.Length,
				out uint transferred, nint.Zero))
			{ result.ResponseByteCount += (int)transferred; return (int)transferred; }
			// This must come directly after the failed read so that no other call replaces the
			// last error code.
			int error = Marshal.GetLastWin32Error();
			if (error == ErrorSemTimeout || error == ErrorTimeout) { return 0; }
			UsbError(result, "Could not read the controller's USB response", error);
			return -1;
		}

		private static bool TryParseJobName(byte[] response, int length, out string name)
		{
			// Looks for E1 01 followed by two skipped bytes, and requires at least one byte at the
			// name start, i + 4.
			for (int i = 0; i + 4 < length; i++)
			{
				if (response[i] != 0xe1 || response[i + 1] != 1)
				{ continue; }
				int start = i + 4;
				int terminator = Array.IndexOf(response, (byte)0, start, length - start);
				// A slow USB frame may split a maximum-length name. Wait for its terminator
				// or the protocol's 128-byte name bound without waiting for an unrelated
				// 0xE1 byte elsewhere in the already-accumulated response.
				if (terminator < 0 && length - start <= MaximumJobNameBytes) { break; }
				// This point is reached only when a terminator exists or more than 128 bytes
				// follow. A 128-byte name plus its NUL is accepted; 129 bytes are not.
				if (terminator < 0 || terminator - start > MaximumJobNameBytes)
				{ throw new FormatException("The controller returned an overlong stored-job name."); }
				// A NUL right at start yields an empty string, which ReadJobList treats as the end
				// of the list.
				name = DecodeJobName(response, start, terminator - start);
				return true;
			}
			name = null;
			return false;
		}

		private static string DecodeJobName(byte[] response, int offset, int length)
		{
			if (length == 0) { return string.Empty; }
			byte[] nameBytes = new byte[length];
			Buffer.BlockCopy(response, offset, nameBytes, 0, length);
			char[] characters = new char[length];
			// Uses the system ANSI code page with MB_ERR_INVALID_CHARS, so an invalid byte
			// sequence makes the call return 0 and the name is rejected.
			int converted = MultiByteToWideChar(0 /* CP_ACP */, 0x00000008 /* MB_ERR_INVALID_CHARS */,
				nameBytes, length, characters, characters.Length);
			if (converted <= 0) { throw new FormatException("The controller returned an invalid stored-job name encoding."); }
			string value = new string(characters, 0, converted);
			foreach (char character in value)
			{
				// Control characters, both slash kinds and the colon each reject the whole name
				// rather than being stripped.
				if (char.IsControl(character) || character == '\\' || character == '/' || character == ':')
				{ throw new FormatException("The controller returned an invalid stored-job name."); }
			}
			// The names "." and "..", and names that are empty or all whitespace after decoding,
			// are also rejected.
			if (value == "." || value == ".." || string.IsNullOrWhiteSpace(value))
			{ throw new FormatException("The controller returned an invalid stored-job name."); }
			return value;
		}

		private static string JobDisplayName(string name)
		{
			// TESTOUT becomes TEST.OUT. Names that already contain a dot, or have three characters
			// or fewer, are returned unchanged.
			if (name.Length > 3 && name.IndexOf('.') < 0 &&
				name.EndsWith("OUT", StringComparison.OrdinalIgnoreCase))
			{ return name.Insert(name.Length - 3, "."); }
			return name;
		}

		private static void ParseResponse(byte[] response, int length, MachineInfoResult result)
		{
			// Scans from the start on every call, so a record split across packets is found once
			// the rest of it arrives.
			for (int i = 0; i + 4 <= length; i++)
			{
				if (response[i] != 0xd4 || response[i + 1] != 1 ||
					((response[i + 2] | response[i + 3]) > 127))
				{ continue; }
				int offset = i + 4;
				ushort address = (ushort)((response[i + 2] << 7) | response[i + 3]);
				if (address == FirmwareRegister)
				{
					int end = offset;
					// Allows up to 96 printable characters and looks for the NUL at most one byte
					// past them, clipped to the bytes received so far.
					int terminator = Math.Min(length, offset + MaximumFirmwareCharacters + 1);
					while (end < terminator && response[end] >= 32 && response[end] <= 126) { end++; }
					// Without a NUL yet, Firmware stays unset and the next packet's rescan tries
					// again.
					if (end > offset && end < terminator && response[end] == 0)
					{
						result.Firmware = Encoding.ASCII.GetString(response, offset, end - offset);
						// i lands on the NUL, and the loop increment moves past it.
						i = end;
					}
					continue;
				}
				// Needs all five value bytes and a requested address; otherwise the scan moves on
				// by one byte.
				if (offset + 5 > length || Array.IndexOf(RequestedRegisters, address) < 0) { continue; }
				uint value = 0;
				bool valid = true;
				for (int j = 0; j < 5; j++)
				{
					byte b = response[offset + j];
					if (b > 127) { valid = false; break; }
					value = (value << 7) | b;
				}
				if (valid)
				{
					// Keep the latest valid decoded value for each requested address.
					result.NumericValues[address] = value;
					// With the loop increment, this moves to the byte after the five value bytes.
					i = offset + 4;
				}
			}
		}

		/// <summary>
		/// ParseResponse also uses this array as its filter for numeric values; FirmwareRegister is
		/// matched earlier and decoded as text.
		/// </summary>
		private static readonly ushort[] RequestedRegisters = {
			0x0201, 0x0211, 0x0202, 0x0203, 0x0223, 0x0233, FirmwareRegister
		};

		private static bool GetTimeout(nint usb, byte pipe, out uint milliseconds)
		{
			// length passes in the four-byte size of the policy value and receives the size
			// actually written.
			uint length = sizeof(uint);
			return WinUsb_GetPipePolicy(usb, pipe, PipeTransferTimeout, ref length, out milliseconds);
		}

		private static bool SetTimeout(nint usb, byte pipe, uint milliseconds)
		{
			return WinUsb_SetPipePolicy(usb, pipe, PipeTransferTimeout, sizeof(uint), ref milliseconds);
		}

		/// <summary>
		/// Must be called right after the failing WinUSB call, before another call can replace the
		/// last error code.
		/// </summary>
		private static T UsbError<T>(T result, string operation) where T : UsbReadResult
		{
			return UsbError(result, operation, Marshal.GetLastWin32Error());
		}

		private static T UsbError<T>(T result, string operation, int error) where T : UsbReadResult
		{
			// The message joins the operation text and the system's description of the error code.
			return Finish(result, "UsbError", operation + ". " + new Win32Exception(error).Message);
		}

		/// <summary>
		/// Overwrites any earlier Status and Message, so the last call made on a result decides
		/// what callers see.
		/// </summary>
		private static T Finish<T>(T result, string status, string message) where T : UsbReadResult
		{
			result.Status = status;
			result.Message = message;
			return result;
		}

		/// <summary>Reads the configured travel limits and protection flags from the controller.</summary>
		public static TravelLimitsResult ReadTravelLimits(nint usb)
		{
			TravelLimitsResult result = new TravelLimitsResult();
			return WithPipeTimeouts(usb, result, () => SendRequest(usb, BuildTravelRequest(), result)
				? ReadTravelResponse(usb, result) : result);
		}

		private static byte[] BuildTravelRequest()
		{
			// Request registers 4, 38 and 54: the configured protection flags and travel limits.
			return new byte[]
			{
				0xb7, RequestMask, RequestMask, (byte)(ProtectionRegister ^ RequestMask),
				0xb7, RequestMask, RequestMask, (byte)(XTravelRegister ^ RequestMask),
				0xb7, RequestMask, RequestMask, (byte)(YTravelRegister ^ RequestMask)
			};
		}

		private static TravelLimitsResult ReadTravelResponse(nint usb, TravelLimitsResult result)
		{
			byte[] packet = new byte[64];
			byte[] response = new byte[MaximumResponseBytes];
			int responseLength = 0;
			Stopwatch timer = Stopwatch.StartNew();
			// The length is tracked locally.
			while (timer.ElapsedMilliseconds < ResponseDeadlineMs && responseLength <= response.Length - packet.Length)
			{
				int read = ReadPacket(usb, packet, result);
				if (read < 0) { return result; }
				if (read == 0) { continue; }
				Buffer.BlockCopy(packet, 0, response, responseLength, read);
				responseLength += read;
				ParseTravelResponse(response, responseLength, result);
				// Stops early only when all three values have arrived; otherwise it reads until
				// the deadline or the buffer limit.
				if (result.XMillimeters.HasValue && result.YMillimeters.HasValue && result.ProtectionFlags.HasValue)
				{ break; }
			}

			// Protection flags are optional: the two travel values alone are enough for Received.
			if (result.XMillimeters.HasValue && result.YMillimeters.HasValue)
			{
				// A travel of zero, meaning all five value bytes are zero, gives InvalidTravel.
				if (result.XMillimeters.Value <= 0.0 || result.YMillimeters.Value <= 0.0)
				{ return Finish(result, "InvalidTravel", "The controller reported a nonpositive travel limit."); }
				return Finish(result, "Received", result.ProtectionFlags.HasValue
					? "The controller returned its configured travel and protection settings."
					: "The controller returned its configured travel. Protection settings were unavailable.");
			}
			return Finish(result, responseLength == 0 ? "Timeout" : "PartialResponse",
				"The controller did not return both configured travel limits.");
		}

		private static void ParseTravelResponse(byte[] response, int length, TravelLimitsResult result)
		{
			for (int i = 0; i + 9 <= length; i++)
			{
				// Requires a high address byte of 0, since all three registers are below 128. The
				// first value byte must be at most 15 so the 35-bit field fits in 32 bits: 4 bits
				// plus 4 × 7.
				if (response[i] != 212 || response[i + 1] != 1 || response[i + 2] != 0 || response[i + 4] > 15)
				{ continue; }
				byte address = response[i + 3];
				if (address != ProtectionRegister && address != XTravelRegister && address != YTravelRegister)
				{ continue; }
				uint value = 0;
				bool valid = true;
				for (int j = i + 4; j < i + 9; j++)
				{
					byte b = response[j];
					if (b > 127) { valid = false; break; }
					value = (value << 7) | b;
				}
				if (!valid) { continue; }
				if (address == ProtectionRegister) { result.ProtectionFlags = value; }
				else if (address == XTravelRegister) { result.XMillimeters = value / 1000.0; }
				else { result.YMillimeters = value / 1000.0; }
				i += 8;
			}
		}

		/// <summary>Reads the controller's reported head position and origin settings.</summary>
		public static TopWisdomPositionResult ReadPosition(nint usb)
		{
			TopWisdomPositionResult result = new TopWisdomPositionResult();
			return WithPipeTimeouts(usb, result, () =>
			{
				if (!SendRequest(usb, BuildPositionRequest(), result)) { return result; }
				Stopwatch timer = Stopwatch.StartNew();
				byte[] packet = new byte[64];
				byte[] response = new byte[MaximumResponseBytes];
				while (timer.ElapsedMilliseconds < ResponseDeadlineMs &&
					result.ResponseByteCount <= response.Length - packet.Length)
				{
					int read = ReadPacket(usb, packet, result);
					if (read < 0) { return result; }
					if (read == 0) { continue; }
					Buffer.BlockCopy(packet, 0, response, result.ResponseByteCount - read, read);
					ParsePosition(response, result.ResponseByteCount, result);
					// The method returns early only when Success holds and both origin values and
					// both axis flags have been decoded.
					if (result.Success && result.OriginXMillimeters.HasValue && result.OriginYMillimeters.HasValue &&
						result.XAxisFlags.HasValue && result.YAxisFlags.HasValue)
					{ return Finish(result, "Received", "The controller returned its position, user origin and homing settings."); }
				}
				// Success alone yields PartialResponse; the origin and homing values may still be
				// unset.
				if (result.Success) { return Finish(result, "PartialResponse", "The controller returned its position. User origin or homing settings were unavailable."); }
				return Finish(result, result.ResponseByteCount == 0 ? "Timeout" : "UnrecognizedResponse",
					"The controller did not return both position coordinates.");
			});
		}

		private static byte[] BuildPositionRequest()
		{
			// Each register becomes one B7 63 entry, with no trailing 0xAD byte.
			ushort[] registers = { XPositionRegister, YPositionRegister, XUserOriginRegister,
				YUserOriginRegister, XAxisFlagsRegister, YAxisFlagsRegister };
			byte[] request = new byte[registers.Length * 4];
			for (int i = 0; i < registers.Length; i++)
			{
				int offset = i * 4;
				ushort address = registers[i];
				request[offset] = 0xb7; request[offset + 1] = RequestMask;
				request[offset + 2] = (byte)((address >> 7) ^ RequestMask);
				request[offset + 3] = (byte)((address & 127) ^ RequestMask);
			}
			return request;
		}

		private static void ParsePosition(byte[] response, int length, TopWisdomPositionResult result)
		{
			for (int i = 0; i + 9 <= length; i++)
			{
				if (response[i] != 212 || response[i + 1] != 1 || ((response[i + 2] | response[i + 3]) > 127))
				{ continue; }
				uint value = 0;
				bool valid = true;
				for (int j = i + 4; j < i + 9; j++)
				{
					byte b = response[j];
					if (b > 127) { valid = false; break; }
					value = (value << 7) | b;
				}
				if (!valid) { continue; }
				int address = (response[i + 2] << 7) | response[i + 3];
				// Reading the value as int lets negative coordinates decode: 4294966296 becomes
				// -1000, which is -1.0 mm. The axis-flag registers keep the raw uint.
				double millimeters = (int)value / 1000.0;
				switch (address)
				{
					case XPositionRegister: result.XMillimeters = millimeters; break;
					case YPositionRegister: result.YMillimeters = millimeters; break;
					case XUserOriginRegister: result.OriginXMillimeters = millimeters; break;
					case YUserOriginRegister: result.OriginYMillimeters = millimeters; break;
					case XAxisFlagsRegister: result.XAxisFlags = value; break;
					case YAxisFlagsRegister: result.YAxisFlags = value; break;
				}
				i += 8;
			}
		}

		/// <summary>Asks the controller for its current run state.</summary>
		public static RunStateResult ReadRunState(nint usb)
		{
			RunStateResult result = new RunStateResult();
			return WithPipeTimeouts(usb, result, () =>
			{
				byte[] packet = new byte[64];
				Stopwatch deadline = Stopwatch.StartNew();
				Stopwatch quietTimer = Stopwatch.StartNew();
				// Drains stale data first, reading until 250 ms pass without any bytes. If data
				// keeps arriving for 2500 ms, the method gives up with UnexpectedData.
				while (quietTimer.ElapsedMilliseconds < ReadTimeoutMs)
				{
					if (deadline.ElapsedMilliseconds >= ResponseDeadlineMs)
					{ return Finish(result, "UnexpectedData", "The controller's USB response pipe did not become quiet."); }
					int discarded = ReadPacket(usb, packet, result);
					if (discarded < 0) { return result; }
					if (discarded > 0) { quietTimer.Restart(); }
				}
				// ReadPacket counted the drained bytes. Resetting the count makes the copy offsets
				// below start at 0.
				result.ResponseByteCount = 0;
				if (!SendRequest(usb, new byte[] { 0xad }, result)) { return result; }
				// The reply gets its own full 2500 ms window, separate from the drain.
				deadline.Restart();
				byte[] response = new byte[MaximumResponseBytes];
				while (deadline.ElapsedMilliseconds < ResponseDeadlineMs &&
					result.ResponseByteCount <= response.Length - packet.Length)
				{
					int read = ReadPacket(usb, packet, result);
					if (read < 0) { return result; }
					if (read == 0) { continue; }
					Buffer.BlockCopy(packet, 0, response, result.ResponseByteCount - read, read);
					// Reparsed after each packet; RawFlags stays null until a run-state record is
					// found.
					result.RawFlags = ParseRunState(response, result.ResponseByteCount);
					if (result.Success) { return Finish(result, "Received", "The controller reported its current run state."); }
				}
				return Finish(result, result.ResponseByteCount == 0 ? "Timeout" : "UnrecognizedResponse",
					"The controller did not return a recognized run-state record.");
			});
		}

		private static uint? ParseRunState(byte[] response, int length)
		{
			// Reply 206 0 followed by the flags in five seven-bit bytes.
			for (int i = 0; i + 7 <= length; i++)
			{
				// A limit of 15 on the first value byte keeps the 35-bit field within 32 bits.
				if (response[i] != RunStateReplyHeader || response[i + 1] != 0 || response[i + 2] > 15)
				{ continue; }
				uint value = 0;
				bool valid = true;
				for (int j = i + 2; j < i + 7; j++)
				{
					byte b = response[j];
					if (b > 127) { valid = false; break; }
					value = (value << 7) | b;
				}
				// The first valid record wins, and later ones in the buffer are ignored.
				if (valid) { return value; }
			}
			return null;
		}
	}

	/// <summary>
	/// Shared base that lets WithPipeTimeouts, SendRequest, ReadPacket and Finish work on any
	/// result type.
	/// </summary>
	public abstract class UsbReadResult
	{
		public string Status { get; internal set; }
		public string Message { get; internal set; }
		/// <summary>
		/// Total bytes read by ReadPacket over the whole exchange; the readers also use it as the
		/// append offset, and ReadRunState resets it after draining.
		/// </summary>
		public int ResponseByteCount { get; internal set; }
	}

	public sealed class MachineInfoResult : UsbReadResult
	{
		/// <summary>
		/// True once a firmware string has been decoded, whatever the state of the numeric values.
		/// </summary>
		public bool Success { get { return Firmware != null; } }
		public string Firmware { get; internal set; }
		/// <summary>
		/// Keyed by register address, holding the latest decoded value for each requested register.
		/// </summary>
		public Dictionary<ushort, uint> NumericValues { get; private set; }
		internal MachineInfoResult() { NumericValues = new Dictionary<ushort, uint>(); }
	}

	public sealed class StoredJob
	{
		/// <summary>
		/// The zero-based index that was requested from the controller for this name.
		/// </summary>
		public int Index { get; internal set; }
		public string StoredName { get; internal set; }
		/// <summary>
		/// StoredName after JobDisplayName has inserted a dot before a trailing OUT.
		/// </summary>
		public string DisplayName { get; internal set; }
	}

	public sealed class StoredJobsResult : UsbReadResult
	{
		/// <summary>
		/// Only Received counts as success; LimitReached and PartialResponse do not, even when Jobs
		/// is non-empty.
		/// </summary>
		public bool Success { get { return Status == "Received"; } }
		public List<StoredJob> Jobs { get; private set; }
		internal StoredJobsResult() { Jobs = new List<StoredJob>(); }
	}

	/// <summary>
	/// As a positional record, two instances are equal when both Name and Index match.
	/// </summary>
	internal sealed record StagedTopWisdomJob(string Name, int Index);
}
