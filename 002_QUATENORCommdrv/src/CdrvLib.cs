/*
 *  CdrvLib.cs - Communications Manager Driver Library - C# managed wrapper DLL
 *
 *                              <<  PUBLIC  >>
 *
 *  Notes: This environment uses UNICODE but the CDRVxxxx.DLLs do not therefore
 *         the PInvokes use string and StringBuilder only for input and output
 *         parameters.  Since UNICODE is functionally same as ANSI, and we do not
 *         support any Asian characters, there is no need to change all the CDRVxxxx
 *         DLLs.
 *
 */
using System;
using System.Text;
using System.Runtime.InteropServices;              // needed for PInvoke Marshalling

namespace QUATENOR.Commdrv
{
    /// <summary>
    /// Declares the managed entry points into three native libraries, together with the error
    /// codes, enums and struct those calls exchange. cdrvhf32.dll handles serial port, buffer,
    /// line-signal and modem calls. cdrvxf32.dll handles file transfer, and CdrvLDlgs.dll shows a
    /// port-settings dialog. The class has no instance state and no method bodies, and every member
    /// is protected, so only derived classes reach the bindings; most calls take a port number as
    /// their first argument. Enum values and struct field order must stay as shown, because they
    /// cross to native code as plain integers and raw memory blocks.
    /// </summary>
    public class CdrvLib
    {

        #region Internal Native functions (non-virtual).

        /// <summary>
        /// EntryPoint binds the native export name, so the managed name can carry the CS suffix
        /// while the export itself keeps its plain name.
        /// </summary>
        [DllImport("cdrvhf32.dll", EntryPoint = "BytesInReceiveBuffer")]
        protected static extern int BytesInReceiveBufferCS(int Port);

        [DllImport("cdrvhf32.dll", EntryPoint = "BytesInTransmitBuffer")]
        protected static extern int BytesInTransmitBufferCS(int Port);

        /// <summary>
        /// The byte array is passed as a pointer to its first element, and count tells the native
        /// side how many bytes to read. Count must not exceed buf.Length, since the native code
        /// cannot see the array's length.
        /// </summary>
        [DllImport("cdrvhf32.dll", CharSet = CharSet.Ansi)]
        protected static extern ushort CdrvCrc16(int count, byte[] buf);

        [DllImport("cdrvhf32.dll", CharSet = CharSet.Ansi)]
        protected static extern uint CdrvCrc32(int count, byte[] buf);

        [DllImport("cdrvhf32.dll")]
        protected static extern int CdrvDelay(int Port, int timeout);

        /// <summary>
        /// Pairs with CdrvSetContext: both take the same Port and idx and exchange an unsigned
        /// 32-bit value.
        /// </summary>
        [DllImport("cdrvhf32.dll")]
        protected static extern UInt32 CdrvGetContext(int Port, int idx);

        /// <summary>
        /// Each ref int is passed by address, so the native dialog can read the caller's current
        /// settings and write the chosen ones back into the same variables.
        /// </summary>
        [DllImport("CdrvLDlgs.dll", EntryPoint = "CdrvLInitDialog")]
        protected static extern int CdrvLInitDialogCS(ref int COMPort, ref int Baud, ref int Parity, ref int Length,
                                                    ref int Stopbit, ref int Protocol);

        [DllImport("cdrvhf32.dll", EntryPoint = "CdrvAbort", CharSet = CharSet.Ansi)]
        protected static extern void CdrvAbortCS(int port);

        [DllImport("cdrvhf32.dll", EntryPoint = "CdrvClearAbort", CharSet = CharSet.Ansi)]
        protected static extern void CdrvClearAbortCS(int port);

        [DllImport("cdrvhf32.dll")]
        protected static extern int CdrvSetContext(int Port, int idx, UInt32 Context);

        //; The file transfer version of cdrv_SetFileSpec.
        [DllImport("cdrvxf32.dll", EntryPoint = "CdrvXferClearFileSpec", CharSet = CharSet.Ansi)]
        protected static extern int CdrvXferClearFileSpecCS(int Port);

        /// <summary>
        /// fspec is marshalled as a null-terminated ANSI copy that the marshaller releases after
        /// the call returns.
        /// </summary>
        [DllImport("cdrvxf32.dll", EntryPoint = "CdrvXferSetFileSpec", CharSet = CharSet.Ansi)]
        protected static extern int CdrvXferSetFileSpecCS(int Port, string fspec);

        [DllImport("cdrvhf32.dll", EntryPoint = "CloseComPort", CharSet = CharSet.Ansi)]
        protected static extern int CloseComPortCS(int Port);

        /// <summary>
        /// telephone goes to native code as a null-terminated ANSI string, and mode is passed
        /// through unchanged as an int.
        /// </summary>
        [DllImport("cdrvhf32.dll", EntryPoint = "Dial", CharSet = CharSet.Ansi)]
        protected static extern int DialCS(int Port, int mode, string telephone);

        [DllImport("cdrvhf32.dll", EntryPoint = "DtrOff")]
        protected static extern int DtrOffCS(int Port);

        [DllImport("cdrvhf32.dll", EntryPoint = "DtrOn")]
        protected static extern int DtrOnCS(int Port);

        [DllImport("cdrvxf32.dll")]
        protected static extern int FileTransferDialog(int Port, int mode);

        [DllImport("cdrvhf32.dll", EntryPoint = "FlushReceiveBuffer")]
        protected static extern int FlushReceiveBufferCS(int Port);

        [DllImport("cdrvhf32.dll", EntryPoint = "FlushTransmitBuffer")]
        protected static extern int FlushTransmitBufferCS(int Port);

        [DllImport("cdrvhf32.dll", EntryPoint = "GetByte", CharSet = CharSet.Ansi)]
        protected static extern int GetByteCS(int Port);

        [DllImport("cdrvhf32.dll")]
        protected static extern UInt32 GetPaceTime(int Port);

        /// <summary>
        /// pkt must hold at least len bytes, because only the pointer and len cross the boundary.
        /// </summary>
        [DllImport("cdrvhf32.dll", EntryPoint = "GetPacket", CharSet = CharSet.Ansi)]
        protected static extern int GetPacketCS(int Port, int len, Byte[] pkt);

        /// <summary>
        /// The native side writes ANSI text into the StringBuilder's buffer, which the marshaller
        /// converts back to UTF-16 on return. The builder's capacity should cover len so the native
        /// write has room.
        /// </summary>
        [DllImport("cdrvhf32.dll", EntryPoint = "GetString", CharSet = CharSet.Ansi)]
        protected static extern int GetStringCS(int Port, int len, StringBuilder pkt);

        /// <summary>
        /// The timeout reads back as UInt32 while SetTimeoutCS takes int, so a value read here must
        /// be cast before it is passed back.
        /// </summary>
        [DllImport("cdrvhf32.dll", EntryPoint = "GetTimeout")]
        protected static extern UInt32 GetTimeoutCS(int Port);

        [DllImport("cdrvhf32.dll", EntryPoint = "IsAllDataOut")]
        protected static extern int IsAllDataOutCS(int Port);

        [DllImport("cdrvhf32.dll", EntryPoint = "IsBreak")]
        protected static extern int IsBreakCS(int Port);

        [DllImport("cdrvhf32.dll", EntryPoint = "IsCarrierDetect")]
        protected static extern int IsCarrierDetectCS(int Port);

        [DllImport("cdrvhf32.dll", EntryPoint = "IsCts")]
        protected static extern int IsCtsCS(int Port);

        [DllImport("cdrvhf32.dll", EntryPoint = "IsDsr")]
        protected static extern int IsDsrCS(int Port);

        [DllImport("cdrvhf32.dll", EntryPoint = "IsFramingError")]
        protected static extern int IsFramingErrorCS(int Port);

        [DllImport("cdrvhf32.dll", EntryPoint = "IsInputOverrun")]
        protected static extern int IsInputOverrunCS(int Port);

        [DllImport("cdrvhf32.dll", EntryPoint = "IsOverrunError")]
        protected static extern int IsOverrunErrorCS(int Port);

        [DllImport("cdrvhf32.dll", EntryPoint = "IsParityError")]
        protected static extern int IsParityErrorCS(int Port);

        [DllImport("cdrvhf32.dll", EntryPoint = "IsPortAvailable")]
        protected static extern int IsPortAvailableCS(int Port);

        [DllImport("cdrvhf32.dll", EntryPoint = "IsReceiveBufferEmpty")]
        protected static extern int IsReceiveBufferEmptyCS(int Port);

        [DllImport("cdrvhf32.dll", EntryPoint = "IsRing")]
        protected static extern int IsRingCS(int Port);

        [DllImport("cdrvhf32.dll", EntryPoint = "IsTransmitBufferEmpty")]
        protected static extern int IsTransmitBufferEmptyCS(int Port);

        [DllImport("cdrvhf32.dll", EntryPoint = "ModemAnswerMode", CharSet = CharSet.Ansi)]
        protected static extern int ModemAnswerModeCS(int Port, int count);

        [DllImport("cdrvhf32.dll")]
        protected static extern int ModemAttention(int Port);

        [DllImport("cdrvhf32.dll", EntryPoint = "ModemCommandState", CharSet = CharSet.Ansi)]
        protected static extern int ModemCommandStateCS(int Port);

        [DllImport("cdrvhf32.dll", EntryPoint = "ModemConnect", CharSet = CharSet.Ansi)]
        protected static extern int ModemConnectCS(int Port);

        [DllImport("cdrvhf32.dll", EntryPoint = "ModemForceAnswer", CharSet = CharSet.Ansi)]
        protected static extern int ModemForceAnswerCS(int Port);

        [DllImport("cdrvhf32.dll", EntryPoint = "ModemGetConnectSpeed", CharSet = CharSet.Ansi)]
        protected static extern int ModemGetCarrierSpeedCS(int Port);

        [DllImport("cdrvhf32.dll", EntryPoint = "ModemConnectSpeed", CharSet = CharSet.Ansi)]
        protected static extern int ModemGetConnectSpeedCS(int Port);

        /// <summary>
        /// Takes the register number as an int and returns its value as an int; ModemSetSRegisterCS
        /// writes one with the same Port and SReg pair.
        /// </summary>
        [DllImport("cdrvhf32.dll", EntryPoint = "ModemGetSRegister", CharSet = CharSet.Ansi)]
        protected static extern int ModemGetSRegisterCS(int Port, int SReg);

        /// <summary>
        /// The driver returns a pointer to its own string, so the return type is IntPtr: the
        /// caller copies the string out and the driver keeps ownership of that pointer.
        /// </summary>
        [DllImport("cdrvhf32.dll", EntryPoint = "ModemGetString", CharSet = CharSet.Ansi)]
        protected static extern IntPtr ModemGetStringCS(int Port, int code);

        [DllImport("cdrvhf32.dll", EntryPoint = "ModemGetValue", CharSet = CharSet.Ansi)]
        protected static extern int ModemGetValueCS(int Port, int code);

        [DllImport("cdrvhf32.dll", EntryPoint = "ModemHangup", CharSet = CharSet.Ansi)]
        protected static extern int ModemHangupCS(int Port);

        [DllImport("cdrvhf32.dll", EntryPoint = "ModemInit", CharSet = CharSet.Ansi)]
        protected static extern int ModemInitCS(int Port);

        /// <summary>
        /// code selects which stored modem string to replace; str travels as an ANSI copy for the
        /// duration of the call only.
        /// </summary>
        [DllImport("cdrvhf32.dll", EntryPoint = "ModemModifyString", CharSet = CharSet.Ansi)]
        protected static extern int ModemModifyStringCS(int Port, int code, string str);

        [DllImport("cdrvhf32.dll", EntryPoint = "ModemModifyValue", CharSet = CharSet.Ansi)]
        protected static extern int ModemModifyValueCS(int Port, int code, int val);

        [DllImport("cdrvhf32.dll", EntryPoint = "ModemOffHook", CharSet = CharSet.Ansi)]
        protected static extern int ModemOffHookCS(int Port);

        [DllImport("cdrvhf32.dll", EntryPoint = "ModemOnline", CharSet = CharSet.Ansi)]
        protected static extern int ModemOnlineCS(int Port);

        [DllImport("cdrvhf32.dll", EntryPoint = "ModemSendCommand", CharSet = CharSet.Ansi)]
        protected static extern int ModemSendCommandCS(int Port, string cmd);

        [DllImport("cdrvhf32.dll", EntryPoint = "ModemSetSRegister", CharSet = CharSet.Ansi)]
        protected static extern int ModemSetSRegisterCS(int Port, int SReg, int val);

        [DllImport("cdrvhf32.dll", EntryPoint = "ModemSpeaker", CharSet = CharSet.Ansi)]
        protected static extern int ModemSpeakerCS(int Port, int OnOff);

        [DllImport("cdrvhf32.dll", EntryPoint = "ModemVolume", CharSet = CharSet.Ansi)]
        protected static extern int ModemVolumeCS(int Port, int lev);

        /// <summary>
        /// RingCnt and Mode are passed through unchanged; note the argument order differs from
        /// ModemWaitForRingCS, which takes count then timeout.
        /// </summary>
        [DllImport("cdrvhf32.dll", EntryPoint = "ModemWaitForConnect", CharSet = CharSet.Ansi)]
        protected static extern int ModemWaitForConnectCS(int Port, int RingCnt, int Mode);

        [DllImport("cdrvhf32.dll", EntryPoint = "ModemWaitForRing", CharSet = CharSet.Ansi)]
        protected static extern int ModemWaitForRingCS(int Port, int cnt, int timeout);

        /// <summary>
        /// Input and output buffer lengths are given separately, and ReceiveBufferSizeCS and
        /// TransmitBufferSizeCS report sizes for the same port.
        /// </summary>
        [DllImport("cdrvhf32.dll", EntryPoint = "OpenComPort")]
        protected static extern int OpenComPortCS(int ComPort, int inbuflen, int outbuflen);

        [DllImport("cdrvhf32.dll")]
        protected static extern int PeekChar(int Port);

        [DllImport("cdrvhf32.dll", EntryPoint = "PutByte")]
        protected static extern int PutByteCS(int Port, Byte ch);

        /// <summary>
        /// Like GetPacketCS, len must not exceed pkt.Length, since only the pointer and len are
        /// marshalled.
        /// </summary>
        [DllImport("cdrvhf32.dll", EntryPoint = "PutPacket", CharSet = CharSet.Ansi)]
        protected static extern int PutPacketCS(int Port, int len, Byte[] pkt);

        [DllImport("cdrvhf32.dll", EntryPoint = "PutString", CharSet = CharSet.Ansi)]
        protected static extern int PutStringCS(int Port, string str);

        [DllImport("cdrvhf32.dll", EntryPoint = "ReceiveBufferSize")]
        protected static extern int ReceiveBufferSizeCS(int Port);

        [DllImport("cdrvhf32.dll", EntryPoint = "RtsOff")]
        protected static extern int RtsOffCS(int Port);

        [DllImport("cdrvhf32.dll", EntryPoint = "RtsOn")]
        protected static extern int RtsOnCS(int Port);

        [DllImport("cdrvhf32.dll")]
        protected static extern int SendBreak(int Port, int timeval);          // must use this to send a break

        [DllImport("cdrvhf32.dll", EntryPoint = "SetBaud")]
        protected static extern int SetBaudCS(int Port, int baud);

        /// <summary>
        /// BaudIdx is an int, so a BaudIndex value must be cast; for example, BaudIndex.BUser04 is
        /// 16.
        /// </summary>
        [DllImport("cdrvhf32.dll", EntryPoint = "SetCustomBaud")]
        protected static extern int SetCustomBaudCS(int Port, int BaudIdx, int BaudRate);

        /// <summary>
        /// The arguments are ordered xoff, xon, xxon, xxoff, with the xoff/xon pair reversed
        /// relative to the second pair, so they are easy to swap by mistake.
        /// </summary>
        [DllImport("cdrvhf32.dll", EntryPoint = "SetFlowControlCharacters")]
        protected static extern int SetFlowControlCharactersCS(int Port, int xoff, int xon, int xxon, int xxoff);

        /// <summary>
        /// The low mark comes before the high mark; both are receive-buffer thresholds passed as
        /// ints.
        /// </summary>
        [DllImport("cdrvhf32.dll", EntryPoint = "SetFlowControlThreshold")]
        protected static extern int SetFlowControlThresholdCS(int Port, int inbuf_low, int inbuf_high);

        [DllImport("cdrvhf32.dll", EntryPoint = "SetPaceTime")]
        protected static extern int SetPaceTimeCS(int Port, int timeval);

        /// <summary>
        /// baud is uint and the remaining four parameters are 16-bit, while the Parity, Length and
        /// Stopbit enums are int. Callers must narrow them, for example (short)Parity.Even is 2 and
        /// (ushort)Length.Eight is 3.
        /// </summary>
        [DllImport("cdrvhf32.dll", EntryPoint = "SetPortCharacteristics")]
        protected static extern int SetPortCharacteristicsCS(int Port, uint baud, Int16 parity, UInt16 length, UInt16 stopbit, UInt16 protocol);

        [DllImport("cdrvhf32.dll", EntryPoint = "SetSpecialBehavior")]
        protected static extern int SetSpecialBehaviorCS(int Port, int cmd, uint val1, uint val2);

        [DllImport("cdrvhf32.dll", EntryPoint = "SetTimeout")]
        protected static extern int SetTimeoutCS(int Port, int timeout);

        /// <summary>
        /// No Port parameter is taken, so this setting is not tied to any one port in the
        /// signature.
        /// </summary>
        [DllImport("cdrvxf32.dll", EntryPoint = "SetXferParameters")]
        protected static extern int SetXferParametersCS(UInt32 command, int value);

        [DllImport("cdrvhf32.dll", EntryPoint = "SpaceInReceiveBuffer")]
        protected static extern int SpaceInReceiveBufferCS(int Port);

        [DllImport("cdrvhf32.dll", EntryPoint = "SpaceInTransmitBuffer")]
        protected static extern int SpaceInTransmitBufferCS(int Port);

        /// <summary>
        /// FTPcb is passed by ref, so the struct is marshalled in and copied back after the call,
        /// including conversion of the FName pointer.
        /// </summary>
        [DllImport("cdrvxf32.dll", CharSet= CharSet.Ansi)]
        protected static extern int cdrvxfer_GetTestFtpcb(ref FileTransferInfo FTPcb);

        /// <summary>
        /// Init, Transfer and Cleanup are passed through the same entry point. FTPcb is an out
        /// parameter, so the native side fills the whole FileTransferInfo block on return.
        /// </summary>
        [DllImport("cdrvxf32.dll", EntryPoint = "XferFiles", CharSet = CharSet.Ansi)]
        protected static extern TransferFilesStatus XferFilesCS(TransferFilesCommand cmd, int Port, TransferFilesDirection direction,
                                                        TransferFilesProtocol protocol, string fspec, out FileTransferInfo FTPcb);

        /// <summary>
        /// Takes the command as a plain int named Fnc rather than TransferFilesCommand. It returns
        /// the same TransferFilesStatus enum as XferFilesCS.
        /// </summary>
        [DllImport("cdrvxf32.dll", EntryPoint = "cdrvxfer_files", CharSet = CharSet.Ansi)]
        protected static extern TransferFilesStatus cdrvxfer_filesCS(int Port, TransferFilesDirection Direction, TransferFilesProtocol Protocol, string fspec, int Fnc);

        [DllImport("cdrvhf32.dll", EntryPoint = "TransmitBufferSize")]
        protected static extern int TransmitBufferSizeCS(int Port);

        /// <summary>
        /// StrOut and StrIn are both marshalled as ANSI null-terminated copies.
        /// </summary>
        [DllImport("cdrvhf32.dll", CharSet = CharSet.Ansi)]
        protected static extern int WaitFor(int Port, int timeout, string StrOut, string StrIn);

        [DllImport("cdrvhf32.dll", EntryPoint = "WaitForData")]
        protected static extern int WaitForDataCS(int Port, int Timeout);

        [DllImport("cdrvhf32.dll", EntryPoint = "WaitForDataPeek")]
        protected static extern int WaitForDataPeekCS(int Port, int Timeout);

        /// <summary>
        /// Binds the same native export as WaitForDataSetStringCS. One overload accepts raw bytes,
        /// which may contain zero bytes, and the other accepts text. Both pass len explicitly.
        /// </summary>
        [DllImport("cdrvhf32.dll", EntryPoint = "WaitForDataSetString", CharSet = CharSet.Ansi)]
        protected static extern int WaitForDataSetByteCS(int Port, byte[] ch, int len);

        [DllImport("cdrvhf32.dll", EntryPoint = "WaitForDataSetString", CharSet = CharSet.Ansi)]
        protected static extern int WaitForDataSetStringCS(int Port, string ch, int len);

        /// <summary>
        /// Takes only the port and clears what the WaitForDataSetString overloads registered for
        /// it.
        /// </summary>
        [DllImport("cdrvhf32.dll", EntryPoint = "WaitForDataClearStrings")]
        protected static extern int WaitForDataClearStringsCS(int Port);

		#endregion
		#region constants & enums MARSHALLING

		/// <summary>
		/// The codes run from 0 to 53 without gaps, with 0 as the no-error value, so a code can
		/// index a table of 54 entries.
		/// </summary>
		protected const int CdrvLibErrorNone = 0;
		protected const int CdrvLibErrorBuffer = 1;
		protected const int CdrvLibErrorActive = 2;
		protected const int CdrvLibErrorXmtBuf = 3;
		protected const int CdrvLibErrorRcvBuf = 4;
		protected const int CdrvLibErrorSyntax = 5;
		protected const int CdrvLibErrorBufSiz = 6;
		protected const int CdrvLibErrorPort = 7;
		protected const int CdrvLibErrorHandler = 8;
		protected const int CdrvLibErrorBaud = 9;
		protected const int CdrvLibErrorParity = 10;
		protected const int CdrvLibErrorLength = 11;
		protected const int CdrvLibErrorStopbit = 12;
		protected const int CdrvLibErrorProtocol = 13;
		protected const int CdrvLibErrorIRQChanged = 14;
		protected const int CdrvLibErrorPortChanged = 15;
		protected const int CdrvLibErrorThreshold = 16;
		protected const int CdrvLibErrorInvIrq = 17;
		protected const int CdrvLibErrorIntOff = 18;
		protected const int CdrvLibErrorBreak = 19;
		protected const int CdrvLibErrorFatal = 20;
		protected const int CdrvLibErrorDsr = 21;
		protected const int CdrvLibErrorInvAdr = 22;
		protected const int CdrvLibErrorEnviron = 23;
		protected const int CdrvLibErrorIoctl = 24;
		protected const int CdrvLibErrorAtExit = 25;
		protected const int CdrvLibErrorDevInit = 26;
		protected const int CdrvLibErrorDosOpen = 27;
		protected const int CdrvLibErrorMalloc = 28;
		protected const int CdrvLibErrorExtMicro = 29;
		protected const int CdrvLibErrorCardChanged = 30;
		protected const int CdrvLibErrorCardType = 31;
		protected const int CdrvLibErrorNoSupport = 32;
		protected const int CdrvLibErrorCmdBufFilled = 33;
		protected const int CdrvLibErrorPPort = 34;
		protected const int CdrvLibErrorNoDevice = 35;
		protected const int CdrvLibErrorUnknown = 36;
		protected const int CdrvLibErrorBusy = 37;
		protected const int CdrvLibErrorNoTimer = 38;
		protected const int CdrvLibErrorInt14Vec = 39;
		protected const int CdrvLibErrorInt1CVec = 40;
		protected const int CdrvLibErrorDpmi = 41;
		protected const int CdrvLibErrorWinBuf = 42;
		protected const int CdrvLibErrorNoAsyncRes = 43;
		protected const int CdrvLibErrorNoTimerRes = 44;
		protected const int CdrvLibErrorNoOtherRes = 45;
		protected const int CdrvLibErrorFileIO = 46;
		protected const int CdrvLibErrorHMemG64 = 47;
		protected const int CdrvLibErrorMapVxd = 48;
		protected const int CdrvLibErrorThread = 49;
		protected const int CdrvLibErrorMapVdd = 50;
		protected const int CdrvLibErrorPciBios = 51;
		protected const int CdrvLibErrorTsrNotLoaded = 52;
		/// <summary>
		/// The highest code defined here is 53.
		/// </summary>
		protected const int CdrvLibErrorTimeout = 53;

		// refer to manual for explanation of what these mean
		protected enum PortFlag : UInt32
		{
			/// <summary>
			/// Each value is a single bit, so values can be combined: LeaveDtr | Leave_Rts is 24,
			/// and that sum cannot be mistaken for any single flag.
			/// </summary>
			LeaveDtr                    = 8,
			Leave_Rts                   = 16,
			DisableModemSig             = 64,
			NoChangeModemSig            = 128
		}

		/// <summary>
		/// Members have no explicit values, so they count up from 0: RtsRts is 0, XonXon is 7 and
		/// XonDtr is 15. Inserting or reordering a member shifts every later value.
		/// </summary>
		protected enum FlowControl : int
		{
			RtsRts,          // Hardware flow control
			RtsXon,          // RTS transmitter stops following the state of CTS; Xon/Xoff is determined by
							 // pt_XonChar and pt_XoffChar. (certain modems are known to stop working with RtsXon parameters.
			RtsDtr,                         // Hardware flow control on receiver channel only
			RtsNon,
			NonNon,                     // No flow control
			NonXon,
			XonNon,
			XonXon,                     // Xon/Xoff flow control
			DtrNon,
			DrtRts,                   // Hardware flow control on transmitter channel only
			DrtDtr,
			DtrXon,
			NonRts,
			NonDtr,
		  XonRts,
			XonDtr
		}

		protected enum BaudIndex : int
		{
		  /// <summary>
		  /// The standard rates take 0 to 11 (B110 through B115200), and BUSER00 is 12.
		  /// </summary>
		  B110, B150, B300, B600, B1200, B2400, B4800, B9600, B19200, B38400, B57600, B115200, BUSER00,
		  /// <summary>
		  /// B14400 is an alias of BUSER00 (12). The next implicit member, BUSER01, therefore
		  /// continues from 12 and becomes 13.
		  /// </summary>
		  B14400   = BUSER00,       // BAUD14400       = 12
		  BUSER01,
		  B28800   = BUSER01,       // BAUD28800       = 13
		  /// <summary>
		  /// BUser02 follows BUSER01/B28800 (13), so it is 14, and each later BUserNN adds one,
		  /// ending with BUser09 at 21.
		  /// </summary>
		  BUser02 ,                 // BAUDPORTSPECIF1 = 14
		  BUser03 ,                 // BAUDPORTSPECIF2 = 15
		  BUser04 ,                 // BAUDUSER00  = 16
		  BUser05 ,                 // BAUDUSER01  = 17
		  BUser06 ,                 // BAUDUSER02  = 18
		  BUser07 ,                 // BAUDUSER03  = 19
		  BUser08 ,                 // BAUDUSER04  = 20
		  BUser09                   // BAUDUSER05  = 21
		}

		/// <summary>
		/// Off is 0 and On is 1.
		/// </summary>
		protected enum Break : int
		{
		  Off,
		  On
		}

		/// <summary>
		/// Values match what SetPortCharacteristicsCS receives after being cast to Int16.
		/// </summary>
		protected enum Parity : int
		{
			None = 0,
			Odd = 1,
		  Even = 2,
			Mark = 3,
			Space = 4
		}

		protected enum Length : int
		{
		  /// <summary>
		  /// These are codes, not bit counts: Five is 0 and Eight is 3, so an 8-bit word length is
		  /// sent as 3.
		  /// </summary>
		  Five = 0,
		  Six = 1,
		  Seven = 2,
		  Eight = 3
		}

		protected enum Stopbit : int
		{
			/// <summary>
			/// Like Length, these are codes: Two stop bits is sent as 1, not 2.
			/// </summary>
			One = 0,
			Two = 1
		}

		/// <summary>
		/// Passed as a 4-byte int to XferFilesCS.
		/// </summary>
		protected enum TransferFilesCommand : int
		{
		  Init = 0,
		  Transfer = 1,
		  Cleanup = 2
		}

		protected enum TransferFilesDirection : int
		{
		  Send = 0,
		  Receive = 1
		}

		/// <summary>
		/// Values are fixed explicitly, so reordering members does not change what reaches the
		/// native side.
		/// </summary>
		protected enum TransferFilesProtocol : int
		{
		  Xmodem = 0,
		  Xmodem1k = 1,
		  Ymodem = 2,
		  YmodemBatch = 3,
		  YmodemG = 4,
		  YmodemGBatch = 5,
		  Zmodem = 6,
		  XmodemCRC = 7
		}

		/// <summary>
		/// Members count up from OK (0). NONE is an alias of 0, so SERIAL, which follows NONE, is
		/// 1, and the last member, NOCD, is 13. A native return outside 0 to 13 still arrives as
		/// that number, because a C# enum can hold undeclared values.
		/// </summary>
		protected enum TransferFilesStatus : int
		{
		  OK,
		  NONE = OK,	// Legacy defined as zero by cdrvxfer.h
		  SERIAL,		// 1
		  OS,			// 2
		  PROTOCOL,		// 3
		  BUSY,			// 4
		  CANCEL,		// 5
		  INVPORT,		// 6
		  NOPCB,		// 7
		  MTASK,		// 8
		  ACTIVE,		// 9
		  FNAME,		// 10
		  KILLED,		// 11
		  MEMORY,		// 12
		  NOCD			// 13
		}

		#endregion

		#region structures MARSHALLING

		/// <summary>
		/// Sequential layout follows the driver's C struct: FName is a pointer (4 bytes in a 32-bit
		/// process, 8 in a 64-bit one) and the six ints follow it, so the block holds in both.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		protected struct FileTransferInfo
		{
		  /// <summary>
		  /// FName is built by copying the ANSI text the native char pointer refers to; a null
		  /// pointer yields a null string.
		  /// </summary>
		  [MarshalAs(UnmanagedType.LPStr)]
		  public string FName;
		  /// <summary>
		  /// The six 4-byte ints add 24 bytes after the pointer, giving 28 bytes in a 32-bit
		  /// process and 32 in a 64-bit one. Adding, removing or reordering fields breaks the match
		  /// with the native block.
		  /// </summary>
		  public int CurrentBlock;
		  public int NumberOfBytes;
		  public int OffsetBytes;
		  public int TotalErrorCount;
		  public int CurrentErrorCount;
		  /// <summary>
		  /// FileSize is a 32-bit int, so sizes above Int32.MaxValue cannot be represented in this
		  /// field.
		  /// </summary>
		  public int FileSize;
		}

		#endregion
	}

}
