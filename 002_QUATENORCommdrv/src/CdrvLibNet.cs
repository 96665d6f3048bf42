/*
 * Wraps a serial communications driver in an object that holds one open port handle and turns the
 * driver's integer return codes into CommStatus values or small negative ints. OpenComPort or
 * OpenComPortDialog must succeed first. They store the handle in Port, which most later calls pass
 * to the driver, and CloseComPort sets it back to -1. Line settings go through
 * SetPortCharacteristics, which caches them so the next dialog starts from them. Timeouts and
 * modem timing values are divided by 55 on the way in and multiplied by 55 on the way out. File
 * transfer and modem methods forward the same handle and map their status codes onto CommStatus.
 */
using System;
using System.IO;
using System.Threading;
using System.Text;

namespace QUATENOR.Commdrv
{
	public class CdrvLibNet:CdrvLib
	{
		/// <summary>
		/// Handle returned by OpenComPortCS, with -1 meaning no port is open; most methods return
		/// PortNotOpen or -5 while it holds -1.
		/// </summary>
		private int Port;

		/// <summary>
		/// Cached line settings, applied only after the driver accepts them in
		/// SetPortCharacteristics; the constructor starts them at 9600, no parity, eight bits, one
		/// stop bit and no flow control.
		/// </summary>
		private int m_Baud;
		/// <summary>
		/// One-based port number that OpenComPortDialog offers as its starting choice.
		/// </summary>
		private int m_ComPort;
		private Parity m_Parity;
		private Length m_Length;
		private Stopbit m_Stopbit;
		private FlowControl m_FlowControl;

		public CdrvLibNet()
		{
			Port = -1;
			m_ComPort = 1;
			m_Baud = 9600;
			m_Parity = Parity.None;
			m_Length = Length.Eight;
			m_Stopbit = Stopbit.One;
			m_FlowControl = FlowControl.None;
		}
		/// <summary>
		/// Refuses to open a second port on the same instance. A non-negative driver result becomes
		/// the handle; -28 maps to MemoryAllocation, -49 to ThreadCreation and any other negative
		/// value to InvalidComPort.
		/// </summary>
		public CommStatus OpenComPort(int COMPort, int InBufLen, int OutBufLen)
		{
			int ret;
			if (Port != -1)
			{
				return CommStatus.PortAlreadyOpen;
			}
			if ((ret = OpenComPortCS(COMPort, InBufLen, OutBufLen)) < 0)
			{
				switch (ret)
				{
					case -28:
						return CommStatus.MemoryAllocation;
					case -49:
						return CommStatus.ThreadCreation;
					default:
						return CommStatus.InvalidComPort;
				}
			}
			// Port changes only on success, so a failed open leaves the instance closed and a
			// retry is allowed.
			Port = ret;
			return CommStatus.NoError;
		}
		public CommStatus CloseComPort()
		{
			if (Port == -1)
			{
				return CommStatus.PortNotOpen;
			}
			// The driver's result is not checked; Port is reset to -1 so the instance can be
			// opened again.
			CloseComPortCS(Port);
			Port = -1;
			return CommStatus.NoError;
		}
		public CommStatus SetPortCharacteristics(int Baud, Parity Parity, Length Length, Stopbit Stopbit, FlowControl FlowControl)
		{
			if (Port == -1)
			{
				return CommStatus.PortNotOpen;
			}
			// The custom rate is handed to the driver under 21, the same value then passed to
			// SetPortCharacteristicsCS; the return value of this first call is not checked.
			SetCustomBaudCS(Port, 21, Baud);
			if (SetPortCharacteristicsCS(Port, 21u, (short)Parity, (ushort)Length, (ushort)Stopbit, (ushort)FlowControl) != 0)
			{
				return CommStatus.Syntax;
			}
			// The settings are cached only after the driver accepts them, so a Syntax failure
			// leaves the previous values for the next dialog.
			m_Baud = Baud;
			m_Parity = Parity;
			m_Length = Length;
			m_Stopbit = Stopbit;
			m_FlowControl = FlowControl;
			return CommStatus.NoError;
		}
		/// <summary>
		/// Seeds the driver dialog with the cached settings, then opens and configures the chosen
		/// port. The port number is lowered by one before the dialog and raised by one after it, so
		/// an initial m_ComPort of 1 goes in as 0 and a returned 2 opens COMPort 3.
		/// </summary>
		public CommStatus OpenComPortDialog(int InputBufferLength, int OutputBufferLength)
		{
			CommStatus ret;
			int Baud = m_Baud;
			int CommPort = m_ComPort - 1;
			int Parity = (int)m_Parity;
			int Length = (int)m_Length;
			int Stopbit = (int)m_Stopbit;
			int FlowControl = (int)m_FlowControl;

			// Any dialog result other than 1 is treated as cancellation, and nothing is opened.
			if (CdrvLInitDialogCS(ref CommPort, ref Baud, ref Parity, ref Length, ref Stopbit, ref FlowControl) != 1)
			{
				return CommStatus.Cancel;
			}
			if ((ret = OpenComPort(CommPort + 1, InputBufferLength, OutputBufferLength)) != CommStatus.NoError)
			{
				return ret;
			}
			if ((ret = SetPortCharacteristics(Baud, (Parity)Parity, (Length)Length, (Stopbit)Stopbit, (FlowControl)FlowControl)) != CommStatus.NoError)
			{
				// Closes the port that was just opened; if it stayed open, the next attempt would
				// fail with PortNotOpen's opposite, PortAlreadyOpen.
				CloseComPort();
				return ret;
			}
			return CommStatus.NoError;
		}
		/// <summary>
		/// This and the other control-line and flush methods check for an open port, then map any
		/// nonzero driver result to Unknown.
		/// </summary>
		public CommStatus DtrOff()
		{
			if (Port == -1)
			{
				return CommStatus.PortNotOpen;
			}
			if (DtrOffCS(Port) != 0)
			{
				return CommStatus.Unknown;
			}
			return CommStatus.NoError;
		}
		public CommStatus DtrOn()
		{
			if (Port == -1)
			{
				return CommStatus.PortNotOpen;
			}
			if (DtrOnCS(Port) != 0)
			{
				return CommStatus.Unknown;
			}
			return CommStatus.NoError;
		}
		public CommStatus RtsOff()
		{
			if (Port == -1)
			{
				return CommStatus.PortNotOpen;
			}
			if (RtsOffCS(Port) != 0)
			{
				return CommStatus.Unknown;
			}
			return CommStatus.NoError;
		}
		public CommStatus RtsOn()
		{
			if (Port == -1)
			{
				return CommStatus.PortNotOpen;
			}
			if (RtsOnCS(Port) != 0)
			{
				return CommStatus.Unknown;
			}
			return CommStatus.NoError;
		}
		public CommStatus FlushReceiveBuffer()
		{
			if (Port == -1)
			{
				return CommStatus.PortNotOpen;
			}
			if (FlushReceiveBufferCS(Port) != 0)
			{
				return CommStatus.Unknown;
			}
			return CommStatus.NoError;
		}
		public CommStatus FlushTransmitBuffer()
		{
			if (Port == -1)
			{
				return CommStatus.PortNotOpen;
			}
			if (FlushTransmitBufferCS(Port) != 0)
			{
				return CommStatus.Unknown;
			}
			return CommStatus.NoError;
		}
		/// <summary>
		/// Integer division by 55 happens before the driver sees the value, so 1000 becomes 18 and
		/// anything below 55 becomes 0.
		/// </summary>
		public CommStatus SetTimeout(int Timeout)
		{
			if (Port == -1)
			{
				return CommStatus.PortNotOpen;
			}
			if (SetTimeoutCS(Port, Timeout / 55) != 0)
			{
				return CommStatus.Unknown;
			}
			return CommStatus.NoError;
		}
		/// <summary>
		/// Returns -5 when no port is open, otherwise the driver's count times 55, so after
		/// SetTimeout(1000) it reports 990, not 1000.
		/// </summary>
		public int GetTimeout()
		{
			int ret;
			if (Port == -1)
			{
				return -5;
			}
			ret = 55 * (int)GetTimeoutCS(Port);
			return ret;
		}
		/// <summary>
		/// Only the low eight bits of Byte are sent, so 300 goes out as 44; any nonzero driver
		/// result is reported as BufferFull.
		/// </summary>
		public CommStatus PutByte(int Byte)
		{
			if (Port == -1)
			{
				return CommStatus.PortNotOpen;
			}
			if (PutByteCS(Port, (byte)Byte) != 0)
			{
				return CommStatus.BufferFull;
			}
			return CommStatus.NoError;
		}
		/// <summary>
		/// Returns the byte value, -5 with no open port, or -10 when the driver gives -1; callers
		/// must test for negatives before treating the result as data.
		/// </summary>
		public int GetByte()
		{
			int ret;
			if (Port == -1)
			{
				return -5;
			}
			if ((ret = GetByteCS(Port)) == -1)
			{
				return -10;
			}
			return ret;
		}
		/// <summary>
		/// Returns the driver's count, -5 when closed, or -9 when the driver reports -1; any other
		/// driver value passes through unchanged.
		/// </summary>
		public int PutPacket(byte[] Packet, int Count)
		{
			int ret;
			if (Port == -1)
			{
				return -5;
			}
			if ((ret = PutPacketCS(Port, Count, Packet)) == -1)
			{
				return -9;
			}
			return ret;
		}
		/// <summary>
		/// Same scheme as PutPacket, except a driver -1 becomes -10; Packet must hold at least
		/// Count bytes for the driver to fill.
		/// </summary>
		public int GetPacket(byte[] Packet, int Count)
		{
			int ret;
			if (Port == -1)
			{
				return -5;
			}
			if ((ret = GetPacketCS(Port, Count, Packet)) == -1)
			{
				return -10;
			}
			return ret;
		}
		/// <summary>
		/// A driver result of -1 is reported as 0, the same as nothing written, while a closed port
		/// still gives -5.
		/// </summary>
		public int PutString(string String)
		{
			int ret;
			if (Port == -1)
			{
				return -5;
			}
			if ((ret = PutStringCS(Port, String)) == -1)
			{
				return 0;
			}
			return ret;
		}
		/// <summary>
		/// Reads into a 1024-character builder and returns its first ret characters. With no open
		/// port it returns an empty string, so callers cannot tell a closed port from no data.
		/// </summary>
		public string GetString()
		{
			int ret;
			StringBuilder Destination = new StringBuilder(1024);
			if (Port == -1)
			{
				return "";
			}
			ret = GetStringCS(Port, Destination.Capacity, Destination);
			return Destination.ToString(0, ret);
		}
		/// <summary>
		/// Unlike the methods above, these buffer queries and the Is tests that follow pass Port to
		/// the driver without testing it for -1; with no port open, they return whatever the driver
		/// gives for handle -1.
		/// </summary>
		public int BytesInReceiveBuffer()
		{
			return BytesInReceiveBufferCS(Port);
		}
		public int BytesInTransmitBuffer()
		{
			return BytesInTransmitBufferCS(Port);
		}
		public int SizeOfReceiveBuffer()
		{
			return ReceiveBufferSizeCS(Port);
		}
		public int SizeOfTransmitBuffer()
		{
			return TransmitBufferSizeCS(Port);
		}
		public int SpaceInReceiveBuffer()
		{
			return SpaceInReceiveBufferCS(Port);
		}
		public int SpaceInTransmitBuffer()
		{
			return SpaceInTransmitBufferCS(Port);
		}
		/// <summary>
		/// Each Is test is true only for a driver result of exactly 1; any other value, negatives
		/// included, gives false.
		/// </summary>
		public bool IsAllDataOut()
		{
			return (IsAllDataOutCS(Port) == 1);
		}
		public bool IsBreak()
		{
			return (IsBreakCS(Port) == 1);
		}
		public bool IsCarrierDetect()
		{
			return (IsCarrierDetectCS(Port) == 1);
		}
		public bool IsCts()
		{
			return (IsCtsCS(Port) == 1);
		}
		public bool IsDsr()
		{
			return (IsDsrCS(Port) == 1);
		}
		public bool IsFramingError()
		{
			return (IsFramingErrorCS(Port) == 1);
		}
		public bool IsInputOverrun()
		{
			return (IsInputOverrunCS(Port) == 1);
		}
		public bool IsOverrunError()
		{
			return (IsOverrunErrorCS(Port) == 1);
		}
		public bool IsParityError()
		{
			return (IsParityErrorCS(Port) == 1);
		}
		public bool IsReceiveBufferEmpty()
		{
			return (IsReceiveBufferEmptyCS(Port) == 1);
		}
		public bool IsRing()
		{
			return (IsRingCS(Port) == 1);
		}
		public bool IsTransmitBufferEmpty()
		{
			return (IsTransmitBufferEmptyCS(Port) == 1);
		}
		/// <summary>
		/// Passes the whole string with its full Length to the driver; any negative driver result
		/// collapses to -1, and a closed port gives -5.
		/// </summary>
		public int WaitForDataSetString(string String)
		{
			int ret;
			if (Port == -1)
			{
				return -5;
			}
			if ((ret = WaitForDataSetStringCS(Port, String, String.Length)) < 0)
			{
				return -1;
			}
			return ret;
		}
		/// <summary>
		/// Length is passed as given rather than taken from the array, so it decides how many bytes
		/// of String the driver reads.
		/// </summary>
		public int WaitForDataSetString(byte[] String, int Length)
		{
			int ret;
			if (Port == -1)
			{
				return -5;
			}
			if ((ret = WaitForDataSetByteCS(Port, String, Length)) < 0)
			{
				return -1;
			}
			return ret;
		}
		/// <summary>
		/// The driver's result is ignored; NoError comes back whenever a port is open.
		/// </summary>
		public CommStatus WaitForDataClearStrings()
		{
			if (Port == -1)
			{
				return CommStatus.PortNotOpen;
			}
			WaitForDataClearStringsCS(Port);
			return CommStatus.NoError;
		}
		/// <summary>
		/// Timeout is scaled down by 55, as in SetTimeout; a driver -1 becomes -11, a closed port
		/// gives -5, and other results come back unchanged.
		/// </summary>
		public int WaitForData(int Timeout)
		{
			int ret;
			if (Port == -1)
			{
				return -5;
			}
			if ((ret = WaitForDataCS(Port, Timeout / 55)) == -1)
			{
				return -11;
			}
			return ret;
		}
		/// <summary>
		/// Same scaling and error codes as WaitForData, but it calls the driver's peek variant.
		/// </summary>
		public int WaitForDataPeek(int Timeout)
		{
			int ret;
			if (Port == -1)
			{
				return -5;
			}
			if ((ret = WaitForDataPeekCS(Port, Timeout / 55)) == -1)
			{
				return -11;
			}
			return ret;
		}
		public enum Break
		{
			Off,
			On,
		}
		/// <summary>
		/// Members count from NoError = 0 in declaration order. The int-returning methods do not
		/// use this enum; they signal errors with -5 for no open port, -9 for a failed packet
		/// write, -10 for a failed read and -11 for a failed wait.
		/// </summary>
		public enum CommStatus
		{
			NoError,
			MemoryAllocation,
			PortAlreadyOpen,
			ThreadCreation,
			InvalidComPort,
			PortNotOpen,
			Syntax,
			Cancel,
			Unknown,
			BufferFull,
			BufferEmpty,
			NoMatch,
			IOError,
			OS,
			Protocol,
			Cancelled,
			Aborted,
			Busy,
			Filename,
			NoCarrier,
			NoModemResponse,
			NoDialTone,
			NumberBusy,
			NoAnswer,
			Timeout,
		}
		public enum FileXferCmd
		{
			Init,
			Transfer,
			Cleanup,
		}
		public enum FileXferDir
		{
			Send,
			Receive,
		}
		public struct FileXferInfo
		{
			public string FName;
			public int CurrentBlock;
			public int NumberOfBytes;
			public int OffsetBytes;
			public int TotalErrorCount;
			public int CurrentErrorCount;
			public int FileSize;
		}
		public enum FileXferProt
		{
			Xmodem,
			Xmodem1k,
			Ymodem,
			YmodemBatch,
			YmodemG,
			YmodemGBatch,
			Zmodem,
			XmodemCRC,
		}
		/// <summary>
		/// These explicit values are cast to ushort and passed unchanged to
		/// SetPortCharacteristicsCS, so None reaches the driver as 4 and Hardware as 0.
		/// </summary>
		public enum FlowControl
		{
			None = 4,
			Software = 7,
			Hardware = 0,

		}
		/// <summary>
		/// The ordinal reaches the driver, not the bit count: Five is 0 and Eight is 3.
		/// </summary>
		public enum Length
		{
			Five,
			Six,
			Seven,
			Eight,
		}
		public enum ModemAnswerMode
		{
			Auto,
			NonAuto,
		}
		public enum ModemDialMode
		{
			Pulse,
			Tone,
		}
		public enum ModemSpeakerStatus
		{
			Off,
			On,
		}
		public enum ModemStringCode
		{
			CommandPrefix,
			ModemInit,
			ToneDial,
			PulseDial,
			Reset,
			Escape,
			Hangup,
			CommandSuffix,
			Acknowledge,
			Error,
			Connect,
			NoCarrier,
			Busy,
			NoDialTone,
			Verbose,
			AnswerRingCount,
			CarrierSpeed,
			Ring,
			Answer,
			Online,
			OffHook,
			SpeakerOff,
			SpeakerOn,
			VolumeLow,
			VolumeMedium,
			VolumeHigh,
		}
		/// <summary>
		/// The values skip 3 and 5, and each value is passed to the driver as the code. Values read
		/// through ModemGetValue are multiplied by 55.
		/// </summary>
		public enum ModemValueCode
		{
			CommandPaceTime,
			EscapePaceTime,
			ResponseTime,
			EchoTime = 4,
			DtrToggleTime = 6,
			RingIntervalTime,
		}
		public enum ModemVolumeStatus
		{
			Low,
			Medium,
			High,
		}
		public enum Parity
		{
			None,
			Odd,
			Even,
			Mark,
			Space,
		}
		/// <summary>
		/// Numbering starts at 1, so the values passed as Cmd run from 1 to 4.
		/// </summary>
		public enum SpecialBehavior
		{
			DoNotCall2ndMsgLoop = 1,
			DisableTiming,
			SwitchOnDelay,
			SleepOnDelay,
		}
		public enum Stopbit
		{
			One,
			Two
		}

		/// <summary>
		/// Calls XferFilesCS, copies each field of the driver's FileTransferInfo into the public
		/// FileXferInfo, then maps the status. Cmd, Dir and Prot are cast by numeric value, so Init
		/// reaches the driver as whichever TransferFilesCommand member equals 0. Port is not
		/// checked for -1.
		/// </summary>
		public CommStatus FileXfer(FileXferCmd Cmd, FileXferDir Dir, FileXferProt Prot, string FileSpec, out FileXferInfo FileInfo)
		{
			TransferFilesStatus ret;
			FileTransferInfo ftinfo = new FileTransferInfo();

			ret = XferFilesCS((TransferFilesCommand)Cmd, Port, (TransferFilesDirection)Dir, (TransferFilesProtocol)Prot, FileSpec, out ftinfo);
			// The fields are copied whatever the status, so FileInfo is filled even after a failed
			// transfer.
			FileInfo.FName = ftinfo.FName;
			FileInfo.CurrentBlock = ftinfo.CurrentBlock;
			FileInfo.NumberOfBytes = ftinfo.NumberOfBytes;
			FileInfo.OffsetBytes = ftinfo.OffsetBytes;
			FileInfo.TotalErrorCount = ftinfo.TotalErrorCount;
			FileInfo.CurrentErrorCount = ftinfo.CurrentErrorCount;
			FileInfo.FileSize = ftinfo.FileSize;
			switch (ret)
			{
				case TransferFilesStatus.OK:
					return CommStatus.NoError;
				case TransferFilesStatus.SERIAL:
					return CommStatus.IOError;
				case TransferFilesStatus.OS:
					return CommStatus.OS;
				case TransferFilesStatus.PROTOCOL:
					return CommStatus.Protocol;
				case TransferFilesStatus.BUSY:
					return CommStatus.Busy;
				case TransferFilesStatus.CANCEL:
					return CommStatus.Cancelled;
				case TransferFilesStatus.FNAME:
					return CommStatus.Filename;
				case TransferFilesStatus.KILLED:
					return CommStatus.Aborted;
				// NOPCB and MEMORY both become MemoryAllocation; any status not listed becomes
				// Unknown.
				case TransferFilesStatus.NOPCB:
				case TransferFilesStatus.MEMORY:
					return CommStatus.MemoryAllocation;
				case TransferFilesStatus.NOCD:
					return CommStatus.NoCarrier;
				default:
					return CommStatus.Unknown;
			}
		}
		public CommStatus SetFileSpec(string FileSpec)
		{
			// Any nonzero driver result is reported as MemoryAllocation.
			if (CdrvXferSetFileSpecCS(Port, FileSpec) != 0)
			{
				return CommStatus.MemoryAllocation;
			}
			return CommStatus.NoError;
		}
		public CommStatus ClearFileSpec()
		{
			CdrvXferClearFileSpecCS(Port);
			return CommStatus.NoError;
		}
		///<summary>
		/// Transfer a DOS file.
		/// </summary>
		/// <param name = "Prot">
		/// Prot is the file transfer protocol to use.
		/// </param>
		/// <param name = "FileSpec">
		/// FileSpec is a single filename or a list of filenames (separated by spaces). If the file name contains a path, the full path must be given.
		/// </param>
		/// <param name = "TransferInfo">
		/// TransferInfo specifies whether the user-interface window will be displayed.
		/// </param>
		/// <returns>
		/// The status of the transfer.
		/// </returns>
		///<seealso cref="CommStatus"/>
		public CommStatus SendFiles(FileXferProt Prot, string FileSpec, bool TransferInfo)
		{
			TransferFilesStatus ret;
			// The flag is turned into 1 or 0 for FileTransferDialog on this port before the
			// transfer is started.
			if (TransferInfo)
			{
				FileTransferDialog(Port, 1);
			}
			else
			{
				FileTransferDialog(Port, 0);
			}
			// The final argument is always 0; the status mapping that follows matches FileXfer's.
			ret = cdrvxfer_filesCS(Port, TransferFilesDirection.Send, (TransferFilesProtocol)Prot, FileSpec, 0);
			switch (ret)
			{
				case TransferFilesStatus.OK:
					return CommStatus.NoError;
				case TransferFilesStatus.SERIAL:
					return CommStatus.IOError;
				case TransferFilesStatus.OS:
					return CommStatus.OS;
				case TransferFilesStatus.PROTOCOL:
					return CommStatus.Protocol;
				case TransferFilesStatus.BUSY:
					return CommStatus.Busy;
				case TransferFilesStatus.CANCEL:
					return CommStatus.Cancelled;
				case TransferFilesStatus.FNAME:
					return CommStatus.Filename;
				case TransferFilesStatus.KILLED:
					return CommStatus.Aborted;
				case TransferFilesStatus.NOPCB:
				case TransferFilesStatus.MEMORY:
					return CommStatus.MemoryAllocation;
				case TransferFilesStatus.NOCD:
					return CommStatus.NoCarrier;
				default:
					return CommStatus.Unknown;
			}
		}
		/// <summary>
		/// Identical to SendFiles except that the direction passed to the driver is Receive.
		/// </summary>
		public CommStatus ReceiveFiles(FileXferProt Prot, string FileSpec, bool TransferInfo)
		{
			TransferFilesStatus ret;
			if (TransferInfo)
			{
				FileTransferDialog(Port, 1);
			}
			else
			{
				FileTransferDialog(Port, 0);
			}
			ret = cdrvxfer_filesCS(Port, TransferFilesDirection.Receive, (TransferFilesProtocol)Prot, FileSpec, 0);
			switch (ret)
			{
				case TransferFilesStatus.OK:
					return CommStatus.NoError;
				case TransferFilesStatus.SERIAL:
					return CommStatus.IOError;
				case TransferFilesStatus.OS:
					return CommStatus.OS;
				case TransferFilesStatus.PROTOCOL:
					return CommStatus.Protocol;
				case TransferFilesStatus.BUSY:
					return CommStatus.Busy;
				case TransferFilesStatus.CANCEL:
					return CommStatus.Cancelled;
				case TransferFilesStatus.FNAME:
					return CommStatus.Filename;
				case TransferFilesStatus.KILLED:
					return CommStatus.Aborted;
				case TransferFilesStatus.NOPCB:
				case TransferFilesStatus.MEMORY:
					return CommStatus.MemoryAllocation;
				case TransferFilesStatus.NOCD:
					return CommStatus.NoCarrier;
				default:
					return CommStatus.Unknown;
			}
		}
		/// <summary>
		/// Abort and ClearAbort forward Port without checking it and report nothing back.
		/// </summary>
		public void Abort()
		{
			CdrvAbortCS(Port);
		}
		public void ClearAbort()
		{
			CdrvClearAbortCS(Port);
		}
		/// <summary>
		/// A driver result of 0 is NoError and -1 is Unknown; every other value, positive or
		/// negative, is reported as Aborted.
		/// </summary>
		public CommStatus ModemWaitForConnect(int RingCount, ModemAnswerMode Mode)
		{
			int ret;
			if ((ret = ModemWaitForConnectCS(Port, RingCount, (int)Mode)) == 0)
			{
				return CommStatus.NoError;
			}
			if (ret == -1)
			{
				return CommStatus.Unknown;
			}
			return CommStatus.Aborted;
		}
		/// <summary>
		/// Needs no open port; Count is forwarded as given, so it must not exceed Packet's length
		/// for the driver to read valid data.
		/// </summary>
		public ushort Crc16(int Count, byte[] Packet)
		{
			return CdrvCrc16(Count, Packet);
		}
		public uint Crc32(int Count, byte[] Packet)
		{
			return CdrvCrc32(Count, Packet);
		}
		///<summary>
		/// Save a value in context storage
		/// </summary>
		/// <param name = "Position">
		/// Position selects the context storage location that will be used.
		/// </param>
		/// <param name = "Value">
		/// Value will be an unsigned integer to be stored at the specified context storage location.
		/// </param>
		public void SetContext(int Position, uint Value)
		{
			CdrvSetContext(Port, Position, Value);
		}
		///<summary>
		/// Retrieve a value from context storage
		/// </summary>
		/// <param name = "Position">
		/// Position selects the context storage location that will be used.
		/// </param>
		/// <returns>
		/// A value retrieved from the specified context storage location.
		/// </returns>
		public uint GetContext(int Position)
		{
			return CdrvGetContext(Port, Position);
		}
		public void SetSpecialBehavior(SpecialBehavior Cmd, bool Flag)
		{
			// Flag becomes 1 or 0, and the fourth argument to the driver is always 0.
			uint Value = Flag ? (uint)1 : (uint)0;
			SetSpecialBehaviorCS(Port, (int)Cmd, Value, 0);
		}
		public CommStatus ModemSetAnswerMode(int RingCount)
		{
			if (ModemAnswerModeCS(Port, RingCount) == -1)
			{
				return CommStatus.Unknown;
			}
			return CommStatus.NoError;
		}
		public CommStatus ModemCommandState()
		{
			if (ModemCommandStateCS(Port) == -1)
			{
				return CommStatus.Unknown;
			}
			return CommStatus.NoError;
		}
		/// <summary>
		/// Maps -2, -3 and -4 to specific failures; every other nonzero result, -1 included,
		/// becomes Unknown.
		/// </summary>
		public CommStatus ModemConnect()
		{
			switch (ModemConnectCS(Port))
			{
				case 0:
					return CommStatus.NoError;
				case -2:
					return CommStatus.NoModemResponse;
				case -3:
					return CommStatus.NoDialTone;
				case -4:
					return CommStatus.NumberBusy;
				default:
					return CommStatus.Unknown;
			}
		}
		public CommStatus ModemDial(ModemDialMode Mode, string Telephone)
		{
			if (DialCS(Port, (int)Mode, Telephone) == -1)
			{
				return CommStatus.Unknown;
			}
			return CommStatus.NoError;
		}
		public CommStatus ModemHangup()
		{
			if (ModemHangupCS(Port) == -1)
			{
				return CommStatus.Unknown;
			}
			return CommStatus.NoError;
		}
		public CommStatus ModemForceAnswer()
		{
			if (ModemForceAnswerCS(Port) == -1)
			{
				return CommStatus.Unknown;
			}
			return CommStatus.NoError;
		}
		public int ModemGetCarrierSpeed()
		{
			return ModemGetCarrierSpeedCS(Port);
		}
		public int ModemGetConnectSpeed()
		{
			return ModemGetConnectSpeedCS(Port);
		}
		public int ModemGetSRegister(int SRegister)
		{
			return ModemGetSRegisterCS(Port, SRegister);
		}
		public string ModemGetString(ModemStringCode Code)
		{
			// Reads the driver's pointer as an ANSI C string; a null pointer gives a null string.
			return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ModemGetStringCS(Port, (int)Code));
		}
		public int ModemGetValue(ModemValueCode Code)
		{
			// The inverse of ModemModifyValue's division: a stored 18 is read back as 990.
			return ModemGetValueCS(Port, (int)Code) * 55;
		}
		public CommStatus ModemInit()
		{
			if (ModemInitCS(Port) == -1)
			{
				return CommStatus.Unknown;
			}
			return CommStatus.NoError;
		}
		/// <summary>
		/// Replaces the stored init string first and calls ModemInit only if that succeeded, so a
		/// rejected string returns Syntax without running ModemInitCS.
		/// </summary>
		public CommStatus ModemInit(string InitString)
		{
			CommStatus ret;

			if ((ret = ModemModifyString(ModemStringCode.ModemInit, InitString)) != CommStatus.NoError)
			{
				return ret;
			}
			return ModemInit();
		}
		public CommStatus ModemModifyString(ModemStringCode Code, string String)
		{
			// Any driver result other than -1 counts as success.
			if (ModemModifyStringCS(Port, (int)Code, String) != -1)
			{
				return CommStatus.NoError;
			}
			return CommStatus.Syntax;
		}
		public CommStatus ModemModifyValue(ModemValueCode Code, int Value)
		{
			// Value is divided by 55 before storing, so 1000 is kept as 18 and later read back by
			// ModemGetValue as 990.
			if (ModemModifyValueCS(Port, (int)Code, Value / 55) != -1)
			{
				return CommStatus.NoError;
			}
			return CommStatus.Syntax;
		}
		public CommStatus ModemOffHook()
		{
			if (ModemOffHookCS(Port) == -1)
			{
				return CommStatus.Unknown;
			}
			return CommStatus.NoError;
		}
		public CommStatus ModemOnline()
		{
			if (ModemOnlineCS(Port) == -1)
			{
				return CommStatus.Unknown;
			}
			return CommStatus.NoError;
		}
		public CommStatus ModemSendCommand(string Command)
		{
			if (ModemSendCommandCS(Port, Command) == -1)
			{
				return CommStatus.Unknown;
			}
			return CommStatus.NoError;
		}
		public CommStatus ModemSetSRegister(int SRegister, int Value)
		{
			if (ModemSetSRegisterCS(Port, SRegister, Value) == -1)
			{
				return CommStatus.Unknown;
			}
			return CommStatus.NoError;
		}
		public CommStatus ModemSpeaker(ModemSpeakerStatus Status)
		{
			if (ModemSpeakerCS(Port, (int)Status) == -1)
			{
				return CommStatus.Unknown;
			}
			return CommStatus.NoError;
		}
		public CommStatus ModemVolume(ModemVolumeStatus Status)
		{
			if (ModemVolumeCS(Port, (int)Status) == -1)
			{
				return CommStatus.Unknown;
			}
			return CommStatus.NoError;
		}
		public CommStatus ModemWaitForRing(int RingCount, int Timeout)
		{
			// Timeout is scaled down by 55, and a driver -1 is reported as Timeout rather than
			// Unknown.
			if (ModemWaitForRingCS(Port, RingCount, Timeout / 55) == -1)
			{
				return CommStatus.Timeout;
			}
			return CommStatus.NoError;
		}

		/// <summary>
		/// Registers the rate under 21 the same way SetPortCharacteristics does, but leaves m_Baud
		/// unchanged. A later OpenComPortDialog therefore still starts from the rate last set
		/// through SetPortCharacteristics.
		/// </summary>
		public CommStatus SetBaud(int BaudRate)
		{
			SetCustomBaudCS(Port, 21, BaudRate);
			if (SetBaudCS(Port, 21) != 0)
			{
				return CommStatus.Syntax;
			}
			return CommStatus.NoError;
		}
	}
}
