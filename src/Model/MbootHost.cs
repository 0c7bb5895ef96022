/*
 * Host side of a command protocol spoken over a SerialPort. Each public method builds one command
 * frame in a byte array, sends it, and then parses the reply in that same array. A frame is a
 * 12-byte CmdHeader followed by a command byte and its arguments. Multi-byte fields are filled in
 * host order, checksummed, and then swapped to big-endian; reply fields are swapped back before
 * they are checked. Every command clears pending input, sends, reads a 12-byte reply header, and
 * then follows the error, ack or neither path, returning 0, -1 or the negated device error byte.
 * StreamWrite and FlashWrite use two rounds (a command ack, then raw data and a second ack),
 * FlashRead and FlashWrite split transfers into 32-sector chunks, and SetUart repeats the
 * SyncDevice 'U'/'OK' handshake after changing the host baud rate.
 */
using System;
using System.IO.Ports;
using System.Runtime.InteropServices;

namespace Model
{
	/// <summary>
	/// All members are static and every protocol method takes the open SerialPort as its first
	/// argument, so the class keeps no state of its own beyond constants.
	/// </summary>
	public class MbootHost
	{
		/// <summary>
		/// Leading four bytes of every frame. Commands store it without Swap32 and replies are
		/// compared against it unswapped, so unlike the other multi-byte fields it travels in the
		/// host's byte order.
		/// </summary>
		public const uint HEADER_MAGIC = 0x4D4F5242;

		/// <summary>
		/// Size of the packed CmdHeader: 4 (Magic) + 1 (Flags) + 1 (Version) + 2 (Checksum) + 4
		/// (Payloadlen) = 12. Each method derives its payload length as the packed size of its
		/// command struct minus this value, and reply headers are always read as exactly this many
		/// bytes.
		/// </summary>
		public const int HEADER_LENGTH = 12;

		/// <summary>
		/// Bit flags in the header's Flags byte. The host sets only MBOOT_HFLAG_CHECK on the
		/// commands built here, and in replies the code tests ERROR, ACK and CHECK.
		/// </summary>
		public enum CMDFlag : byte
		{
			/// <summary>
			/// Set in a reply when the device rejects the command; one extra err byte then follows
			/// the header, and no length or checksum test is made.
			/// </summary>
			MBOOT_HFLAG_ERROR = 0x01,
			/// <summary>
			/// Marks a reply as accepted; only then is the payload length compared and, together
			/// with CHECK, the checksum verified.
			/// </summary>
			MBOOT_HFLAG_ACK   = 0x02,
			/// <summary>
			/// Set on every command built here; on replies it gates whether the header checksum,
			/// and any payload, is verified.
			/// </summary>
			MBOOT_HFLAG_CHECK = 0x04,  /* CHECKSUM ENABLE */
			MBOOT_HFLAG_RETRY = 0x08,
			MBOOT_HFLAG_EXE   = 0x10	   /* exexute */
		};

		/// <summary>
		/// Command groups; its four values follow the same groupings as the commented blocks of
		/// CmdID.
		/// </summary>
		public enum CmdType : byte
		{
			MBOOT_CMDTP_MEMRW  = 0x00,
			MBOOT_CMDTP_SEQRQ  = 0x01,
			MBOOT_CMDTP_SYSCTL = 0x02,
			MBOOT_CMDTP_FLASH  = 0x03,
		};

		/// <summary>
		/// Codes the device can place in CmdAck.err. The command methods return the negated byte,
		/// so MBOOT_ERR_TIMEOUT comes back as -2; -1 is also the methods' own failure value, so it
		/// cannot be told apart from MBOOT_ERR_UNKNOWNCMD.
		/// </summary>
		public enum ErrorType
		{
			MBOOT_ERR_UNKNOWNCMD = 1,
			MBOOT_ERR_TIMEOUT = 2,
			MBOOT_ERR_CHECKSUM = 3,
			MBOOT_ERR_INVALID = 4,
			MBOOT_ERR_NOMEM = 5,
		};

		/// <summary>
		/// One-byte command code at offset 12 of every command frame. In the memory block even
		/// values read and odd values write, and ReadBytes and WriteBytes pick the pair from a len
		/// of 1, 2, 4 or 8 bytes.
		/// </summary>
		public enum CmdID : byte
		{
			/* memory read/write */
			MBOOT_CMDID_READ1 = 0,
			MBOOT_CMDID_WRITE1 = 1,
			MBOOT_CMDID_READ2 = 2,
			MBOOT_CMDID_WRITE2 = 3,
			MBOOT_CMDID_READ4 = 4,
			MBOOT_CMDID_WRITE4 = 5,
			MBOOT_CMDID_READ8 = 6,
			MBOOT_CMDID_WRITE8 = 7,
			/* sequential read/write */
			MBOOT_CMDID_SEQRD = 8,
			MBOOT_CMDID_SEQWR = 9,
			/* system control */
			MBOOT_CMDID_SETUART = 0x10,
			MBOOT_CMDID_SETJTAG = 0x11,
			MBOOT_CMDID_REBOOT = 0x12,
			MBOOT_CMDID_SETPC = 0x13,
			MBOOT_CMDID_SETCKCS = 0x14,
			/* flash read&write */
			MBOOT_CMDID_FLASH_GETINFO = 0x18,
			MBOOT_CMDID_FLASH_ERASE = 0x19,
			MBOOT_CMDID_FLASH_READ = 0x1A,
			MBOOT_CMDID_FLASH_WRITE = 0x1B,
		};

		/// <summary>
		/// Erase granularity sent in CmdFlashErase.EraseCmd. Only MBOOT_FLASH_ECMD_CHIP is sent
		/// without an address, so FlashErase shortens its payload from 6 to 2 bytes for it.
		/// </summary>
		public enum FLASHEraseCmd : byte
		{
			MBOOT_FLASH_ECMD_CHIP = 0,
			MBOOT_FLASH_ECMD_E4K = 1,
			MBOOT_FLASH_ECMD_E16K = 2,
			MBOOT_FLASH_ECMD_E64K = 3,
		};

		/// <summary>
		/// Option tag for SetUart's lcr: for example, lcr 0x0101C200 carries 0x01 in the top byte
		/// and 0x01C200 = 115200 baud in the low 24 bits.
		/// </summary>
		public enum UART_CFG : byte
		{
			MBOOT_UART_SETHIGHBAUDRATE = 0x01,  /* top byte of lcr, baudrate in the low 24 bits */
		};


		/// <summary>
		/// Pack = 1 removes padding, so the struct is exactly the 12 wire bytes. The command
		/// methods cast byte-array pointers to these structs and write fields straight into the
		/// outgoing frame, and every struct below starts with this header and is packed the same
		/// way, so field offsets equal wire offsets.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct CmdHeader
		{
			public uint Magic; /* fixed value */
			public CMDFlag Flags; /* BIT0-error:ack:check:retry:exe:reversed:reversed:reversed */
			public byte Version;
			/// <summary>
			/// Stored as the bitwise inverse of the 16-bit sum taken while this field is zero, so a
			/// correct frame's words add up to 0xFFFF. It is computed before the other fields are
			/// byte-swapped.
			/// </summary>
			public UInt16 Checksum; /* sum of this header and all the payload */
			/// <summary>
			/// Sent big-endian via Swap32 and swapped back in replies before it is compared.
			/// </summary>
			public uint Payloadlen; /* payload length in byte */
		};

		/// <summary>
		/// Header plus a raw command byte, 13 bytes in all; the same shape SysReboot sends.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct CmdHdrID
		{
			public CmdHeader Hdr;
			public byte CmdID; /* CmdID_t, reserved for now */
		};

		/// <summary>
		/// 17 bytes: the header, the command byte at offset 12 and Addr at offset 13, which is
		/// unaligned because of Pack = 1. ReadBytes sends it alone (payload 5), and WriteBytes
		/// appends its data bytes at offset 17.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct CmdRW
		{
			public CmdHeader Hdr;
			public CmdID CmdID;
			public uint Addr;
		};

		/// <summary>
		/// 21 bytes, payload 9: the address and byte count for StreamRead; the data itself comes
		/// back as the reply payload.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct CmdSeqRead
		{
			public CmdHeader Hdr;
			public CmdID CmdID;
			public uint Addr;
			public uint Dlen;
		}

		/// <summary>
		/// 23 bytes, payload 11. Dcs holds the inverted checksum of the data that StreamWrite sends
		/// after the first ack, because that data travels without a header of its own.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct CmdSeqWrite
		{
			public CmdHeader Hdr;
			public CmdID CmdID;
			public uint Addr;
			public uint Dlen;
			public UInt16 Dcs;
		};

		/// <summary>
		/// System-control frame with one 32-bit argument; SetPC puts the target address in Arg.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct CmdSysCtrl
		{
			public CmdHeader Hdr;
			public CmdID CmdID;
			public uint Arg;
		};

		/// <summary>
		/// Lcr is swapped to big-endian like the other 32-bit fields; SetUart also uses its low 24
		/// bits as the new host baud rate.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct CmdSetUart
		{
			public CmdHeader Hdr;
			public CmdID CmdID;
			public uint Lcr;
		};

		/// <summary>
		/// 14 bytes, payload 2. SysReboot also casts its 13-byte buffer to this type but writes
		/// only the header and CmdID, never Mode.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct CmdSetJTAG
		{
			public CmdHeader Hdr;
			public CmdID CmdID;
			public byte Mode;
		};

		/// <summary>
		/// Same 14-byte shape as CmdSetJTAG; SetCheckCS places its check argument in Mode.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct CmdSetCks
		{
			public CmdHeader Hdr;
			public CmdID CmdID;
			public byte Mode;
		};

		/// <summary>
		/// The payload is the command byte alone; the information arrives as the reply payload.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct CmdFlashGetInfo
		{
			public CmdHeader Hdr;
			public CmdID CmdID;
		};

		/// <summary>
		/// 18 bytes with Addr at offset 14. A chip erase sends only the first 14 bytes, so Addr
		/// must not be written in that case.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct CmdFlashErase
		{
			public CmdHeader Hdr;
			public CmdID CmdID;
			public FLASHEraseCmd EraseCmd;
			public uint Addr;
		};
		/// <summary>
		/// Sector is the first sector index and SecNum the count; FlashRead treats each sector as
		/// 512 bytes, so 32 sectors make one 16384-byte reply.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct CmdFlashRead
		{
			public CmdHeader Hdr;
			public CmdID CmdID;
			public uint Sector;
			public uint SecNum;
		};

		/// <summary>
		/// 23 bytes, payload 11. Dcs is the inverted checksum of the chunk that FlashWrite sends
		/// after this command is acked.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct CmdFlashWrite
		{
			public CmdHeader Hdr;
			public CmdID CmdID;
			public uint Sector;
			public uint SecNum;
			public UInt16 Dcs;
		}

		/// <summary>
		/// Reply view laid over the same buffer the command was built in. err at offset 12 is
		/// filled only on the error path, where one extra byte is read after the header.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct CmdAck
		{
			public CmdHeader Hdr;
			public byte err; /* warn: ERRORTYPE_t*/
		};

		/// <summary>
		/// Prefix for every console message printed by this class.
		/// </summary>
		private const string TAG = "[MbootHost]: ";

		/************************ local functions declare **************/

		/* checksum the data */
		static unsafe UInt16 CheckSum16(byte[] Data, UInt32 Len)
		{
			// Adds the buffer as 16-bit words in host byte order, wrapping modulo 65536. On a
			// little-endian host the bytes 01 02 03 give 0x0201 + 0x03 = 0x0204. Callers store the
			// inverse of this sum, and a frame is valid when the sum including that inverse is
			// 0xFFFF. Len must not exceed the array length.
			UInt16 sum = 0;
			fixed (byte* D = Data)
			{
				UInt16* p = (UInt16*)D;
				for (; Len > 1; Len -= 2)
					sum   += (*p++);
				// Len is 1 here only when the byte count was odd; the last byte enters the sum as
				// its plain value.
				if (Len > 0) // odd
					sum += (*(byte*)p);
			}
			return sum;
		}

		/* swap uint32 big&little-endian */
		static uint Swap32(uint d)
		{
			// Reverses the byte order, for example 0x11223344 becomes 0x44332211. It is applied to
			// each multi-byte field after the checksum is computed, and to reply fields before
			// they are used.
			return (uint)((((d) & 0x000000FF) << 24) |
						  (((d) & 0x0000FF00) << 8)  |
						  (((d) & 0x00FF0000) >> 8)  |
						  (((d) & 0xFF000000) >> 24));
		}

		/* swap uint16 big&littl-endian */
		static UInt16 Swap16(UInt16 d)
		{
			// 16-bit form: 0x1234 becomes 0x3412; used for Checksum and Dcs.
			return (UInt16)((((d) & 0x00FF) << 8) | (((d) & 0xFF00) >> 8));
		}

		/*
        * @memo synchronize the mboot uart
        * @param sp the serial port
        * @param expireMs the expire time
        * @return false or true
        */
		public static bool SyncDevice(SerialPort sp, int expireMs)
		{
			// The caller's read timeout is saved here and restored on both exit paths, because
			// each attempt below shortens it.
			int tmpMsec = sp.ReadTimeout;
			int startTime = Environment.TickCount;
			bool done = false;

			System.Console.WriteLine(TAG + "Synchronize the mboot device!!");
			// Each probe waits at most 200 ms for a reply byte.
			sp.ReadTimeout = 200;
			// Keeps probing until expireMs milliseconds have passed since the start. The deadline
			// is checked only between attempts, so the last attempt may run slightly past it.
			while (Environment.TickCount < (startTime + expireMs))
			{
				// Drops stale bytes so that only a reply to this 'U' is examined.
				sp.DiscardInBuffer();
				sp.Write("U");
				try
				{
					// Success needs 'O' followed by 'K'. If the first byte differs, the second is
					// not read, and a missing byte raises the TimeoutException caught below.
					if (sp.ReadByte() == 'O' && sp.ReadByte() == 'K')
					{
						sp.ReadTimeout = tmpMsec;
						done = true;
						break;
					}
				}
				catch (TimeoutException)
				{
					// A timeout has already waited 200 ms, so the next probe starts at once
					// without the sleep.
					continue;
				}
				// Reached when a wrong byte arrived; pauses before probing again.
				System.Threading.Thread.Sleep(200);
			}

			System.Console.WriteLine(TAG + "Synchronize the mboot device {0}!!", (done ? "done" : "failed"));
			sp.ReadTimeout = tmpMsec;

			return done;
		}

		/* receive data from the mboot */
		static void ReceiveData(SerialPort sp, byte[] Data, uint offs, uint Len)
		{
			// Blocks until exactly Len bytes are stored from Data[offs] on; SerialPort.Read may
			// return fewer bytes than asked, hence the loop. If no byte arrives within the port's
			// ReadTimeout, Read throws TimeoutException, which none of the command methods catch.
			int readLen = 0;

			do
			{
				readLen += sp.Read(Data, (int)offs + readLen, (int)Len - readLen);
			} while (readLen < Len);
		}

		/* send data to the mboot */
		static void SendData(SerialPort sp, byte[] Data, uint offs, uint Len)
		{
			// Writes Len bytes starting at offs; the single outgoing path for both frames and raw
			// data.
			sp.Write(Data, (int)offs, (int)Len);
		}

		/* force clear input buffer */
		static void ClearInBuffer(SerialPort sp)
		{
			// Every command calls this just before sending, so leftover bytes from an earlier
			// exchange are not parsed as the reply header.
			sp.DiscardInBuffer();
		}

		/* write byte/word/dword/quadword to memory */
		public static unsafe int WriteBytes(SerialPort sp, byte[] data, uint addr, uint len)
		{
			CmdID Cmd;
			// The payload is the 5 bytes of CmdRW after the header plus the data: for len 4 that
			// is 9, giving a 21-byte frame.
			uint CmdLen = (uint)(len + Marshal.SizeOf(typeof(CmdRW)) - HEADER_LENGTH);

			// The same array later receives the reply header, which is why the ack pointer below
			// aliases it.
			byte[] cmdAckB = new byte[HEADER_LENGTH + CmdLen];
			Console.WriteLine(TAG + "WriteBytes: addr " + Convert.ToString(addr, 16) + ", len " + len);
			fixed (byte* B = cmdAckB)
			{
				CmdRW* pw = (CmdRW*)B;
				CmdAck* pa = (CmdAck*)B;

				pw->Hdr.Magic = HEADER_MAGIC;
				pw->Hdr.Flags = CMDFlag.MBOOT_HFLAG_CHECK;
				pw->Hdr.Version = 0;
				// Checksum must be zero while the sum is taken, or the stored value would count
				// itself.
				pw->Hdr.Checksum = 0;
				pw->Hdr.Payloadlen = CmdLen;

				// Maps the byte count to the matching WRITE1/2/4/8 command.
				switch (len)
				{
					case 8:
						Cmd = CmdID.MBOOT_CMDID_WRITE8;
						break;
					case 4:
						Cmd = CmdID.MBOOT_CMDID_WRITE4;
						break;
					case 2:
						Cmd = CmdID.MBOOT_CMDID_WRITE2;
						break;
					case 1:
						Cmd = CmdID.MBOOT_CMDID_WRITE1;
						break;
					default:
						Cmd = CmdID.MBOOT_CMDID_WRITE1;
						break;
				}
				pw->CmdID = Cmd;
				pw->Addr = addr;
				// The data follows the CmdRW fields at offset 17, inside the range the checksum
				// covers.
				Buffer.BlockCopy(data, 0, cmdAckB, Marshal.SizeOf(typeof(CmdRW)), (int)len);
				// Computed over the whole frame while every field is still in host order.
				pw->Hdr.Checksum = (UInt16)~CheckSum16(cmdAckB, HEADER_LENGTH + CmdLen);
				/* big-endians */
				pw->Hdr.Payloadlen = Swap32(pw->Hdr.Payloadlen);
				pw->Addr = Swap32(pw->Addr);
				pw->Hdr.Checksum = Swap16(pw->Hdr.Checksum);

				ClearInBuffer(sp);
				SendData(sp, cmdAckB, 0, HEADER_LENGTH + CmdLen);

				// Only the 12-byte header is read first; its flags decide whether an err byte or a
				// payload follows.
				ReceiveData(sp, cmdAckB, 0, HEADER_LENGTH);
				// A wrong magic means the byte stream is out of step, so pending input is dropped
				// before returning.
				if (pa->Hdr.Magic != HEADER_MAGIC)
				{
					System.Console.WriteLine(TAG + "WriteBytes Invalid response!!");
					ClearInBuffer(sp);
					return -1;
				}
				// On the error path only the single err byte is read, and no length or checksum
				// test is made.
				if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ERROR) != 0)
				{
					ReceiveData(sp, cmdAckB, HEADER_LENGTH, 1);
					System.Console.WriteLine(TAG + "WriteBytes Response eflag is set, type {0}!!", pa->err);
					// Returns the device code negated, for example err 5 gives -5.
					return -pa->err;
				}
				// A reply with neither ERROR nor ACK set skips every check here, and the method
				// still returns 0.
				if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ACK) != 0)
				{
					// Payloadlen and Checksum go back to host order so the length can be compared
					// and the checksum summed over the same layout used when sending.
					pa->Hdr.Payloadlen = Swap32(pa->Hdr.Payloadlen);
					pa->Hdr.Checksum = Swap16(pa->Hdr.Checksum);
					// A write reply must carry no payload.
					if (pa->Hdr.Payloadlen != 0)
					{
						System.Console.WriteLine(TAG + "WriteBytes data payload len {0} != 0", pa->Hdr.Payloadlen);
						ClearInBuffer(sp);
						return -1;
					}

					if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_CHECK) != 0)
					{
						// The header's words, including its checksum, must add up to 0xFFFF: if
						// the rest sums to 0x1234, the stored checksum is 0xEDCB and the total is
						// 0xFFFF.
						if (CheckSum16(cmdAckB, HEADER_LENGTH) != 0xFFFF)
						{
							System.Console.WriteLine(TAG + "WriteByte data response checksum error");
							return -1;
						}
					}

					System.Console.WriteLine(TAG + "Write data done!!");
				}
			}

			return 0;
		}

		/* read byte/word/dword/quadword from memory */
		public static unsafe int ReadBytes(SerialPort sp, byte[] data, uint addr, uint len)
		{
			CmdID Cmd;
			// Only the CmdRW fields after the header are sent: 1 + 4 = 5 bytes.
			uint CmdLen = (uint)(Marshal.SizeOf(typeof(CmdRW)) - HEADER_LENGTH);
			// 20 bytes: room for the 17-byte command, and later for a 12-byte reply header plus up
			// to 8 data bytes.
			byte[] cmd_respB = new byte[HEADER_LENGTH + 8];

			Console.WriteLine(TAG + "ReadBytes: addr " + Convert.ToString(addr, 16) + ", len " + len);
			fixed (byte* B = cmd_respB)
			{
				CmdRW* pw = (CmdRW*)B;
				CmdAck* pa = (CmdAck*)B;

				pw->Hdr.Magic = HEADER_MAGIC;
				pw->Hdr.Flags = CMDFlag.MBOOT_HFLAG_CHECK;
				pw->Hdr.Version = 0;
				pw->Hdr.Checksum = 0;
				pw->Hdr.Payloadlen = CmdLen;

				// Selects READ1/2/4/8 from len.
				switch (len)
				{
					case 8:
						Cmd = CmdID.MBOOT_CMDID_READ8;
						break;
					case 4:
						Cmd = CmdID.MBOOT_CMDID_READ4;
						break;
					case 2:
						Cmd = CmdID.MBOOT_CMDID_READ2;
						break;
					case 1:
						Cmd = CmdID.MBOOT_CMDID_READ1;
						break;
					default:
						Cmd = CmdID.MBOOT_CMDID_READ4;
						break;
				}
				pw->CmdID = Cmd;
				pw->Addr = addr;
				// No data is sent, so the checksum covers just the 17 command bytes.
				pw->Hdr.Checksum = (UInt16)~CheckSum16(cmd_respB, HEADER_LENGTH + CmdLen);

				/* big-endians */
				pw->Hdr.Payloadlen = Swap32(pw->Hdr.Payloadlen);
				pw->Addr = Swap32(pw->Addr);
				pw->Hdr.Checksum = Swap16(pw->Hdr.Checksum);

				ClearInBuffer(sp);
				SendData(sp, cmd_respB, 0, HEADER_LENGTH + CmdLen);

				ReceiveData(sp, cmd_respB, 0, HEADER_LENGTH);
				if (pa->Hdr.Magic != HEADER_MAGIC)
				{
					System.Console.WriteLine(TAG + "ReadBytes Invalid response!!");
					ClearInBuffer(sp);
					return -1;
				}
				if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ERROR) != 0)
				{
					ReceiveData(sp, cmd_respB, HEADER_LENGTH, 1);
					System.Console.WriteLine(TAG + "ReadBytes Response eflag is set, type {0}!!", pa->err);
					return -pa->err;
				}
				if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ACK) != 0)
				{
					pa->Hdr.Payloadlen = Swap32(pa->Hdr.Payloadlen);
					pa->Hdr.Checksum = Swap16(pa->Hdr.Checksum);
					// The reply must carry exactly len data bytes.
					if (pa->Hdr.Payloadlen != len)
					{
						System.Console.WriteLine(TAG + "ReadBytes data payload len {0} != {1}", pa->Hdr.Payloadlen, len);
						ClearInBuffer(sp);
						return -1;
					}

					// The data lands straight after the header, so a single CheckSum16 call over
					// header plus data verifies both.
					ReceiveData(sp, cmd_respB, HEADER_LENGTH, len);
					if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_CHECK) != 0)
					{
						if (CheckSum16(cmd_respB, HEADER_LENGTH + len) != 0xFFFF)
						{
							System.Console.WriteLine(TAG + "ReadByte data response checksum error");
							return -1;
						}
					}
					// The caller's array is written only after every test passes, so it is left
					// untouched on any failure.
					Buffer.BlockCopy(cmd_respB, HEADER_LENGTH, data, 0, (int)len);

					System.Console.WriteLine(TAG + "ReadBytes done!!");
				}
			}
			return 0;
		}

		/* sequential write memory */
		public static unsafe int StreamWrite(SerialPort sp, byte[] data, uint addr, uint len)
		{
			// The payload is 1 + 4 + 4 + 2 = 11 bytes; the data itself is not part of this frame.
			uint CmdLen = (uint)(Marshal.SizeOf(typeof(CmdSeqWrite)) - HEADER_LENGTH);
			byte[] cmd_dataB = new byte[HEADER_LENGTH + CmdLen];

			fixed (byte* B = cmd_dataB)
			{
				CmdSeqWrite* pc = (CmdSeqWrite*)B;
				CmdAck* pa = (CmdAck*)B;

				pc->Hdr.Magic = HEADER_MAGIC;
				pc->Hdr.Flags = CMDFlag.MBOOT_HFLAG_CHECK;
				pc->Hdr.Version = 0;
				pc->Hdr.Checksum = 0;
				pc->Hdr.Payloadlen = CmdLen;
				pc->CmdID = CmdID.MBOOT_CMDID_SEQWR;
				pc->Addr = addr;
				pc->Dlen = len;
				// Dcs is the inverted checksum of the first len bytes of data, so data must hold
				// at least len bytes.
				pc->Dcs = (UInt16)~CheckSum16(data, len); /* host is little-endians */
				// The header checksum is taken after Dcs is set, so it covers Dcs too.
				pc->Hdr.Checksum = (UInt16)~CheckSum16(cmd_dataB, HEADER_LENGTH + CmdLen);

				pc->Hdr.Payloadlen = Swap32(pc->Hdr.Payloadlen);
				pc->Addr = Swap32(pc->Addr);
				pc->Dlen = Swap32(pc->Dlen);
				pc->Dcs = Swap16(pc->Dcs);
				pc->Hdr.Checksum = Swap16(pc->Hdr.Checksum);

				ClearInBuffer(sp);
				SendData(sp, cmd_dataB, 0, HEADER_LENGTH + CmdLen);

				ReceiveData(sp, cmd_dataB, 0, HEADER_LENGTH);
				if (pa->Hdr.Magic != HEADER_MAGIC)
				{
					System.Console.WriteLine(TAG + "StreamWrite Invalid response!!");
					ClearInBuffer(sp);
					return -1;
				}
				if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ERROR) != 0)
				{
					ReceiveData(sp, cmd_dataB, HEADER_LENGTH, 1);
					System.Console.WriteLine(TAG + "StreamWrite Response eflag is set, type {0}!!", pa->err);
					return -pa->err;
				}
				if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ACK) != 0)
				{
					pa->Hdr.Payloadlen = Swap32(pa->Hdr.Payloadlen);
					pa->Hdr.Checksum = Swap16(pa->Hdr.Checksum);
					if (pa->Hdr.Payloadlen != 0)
					{
						System.Console.WriteLine(TAG + "StreamWrite data payload len {0} != 0", pa->Hdr.Payloadlen);
						ClearInBuffer(sp);
						return -1;
					}

					if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_CHECK) != 0)
					{
						if (CheckSum16(cmd_dataB, HEADER_LENGTH) != 0xFFFF)
						{
							System.Console.WriteLine(TAG + "StreamWrite cmd response checksum error");
							return -1;
						}
					}

					// After the command is acked, the data goes out raw, with no header of its
					// own.
					SendData(sp, data, 0, len);

					// A second reply header answers the data; it reuses the same buffer and goes
					// through the same checks as the first.
					ReceiveData(sp, cmd_dataB, 0, HEADER_LENGTH);
					if (pa->Hdr.Magic != HEADER_MAGIC)
					{
						System.Console.WriteLine(TAG + "StreamWrite data invalid response!!");
						ClearInBuffer(sp);
						return -1;
					}
					if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ERROR) != 0)
					{
						ReceiveData(sp, cmd_dataB, HEADER_LENGTH, 1);
						System.Console.WriteLine(TAG + "StreamWrite data response eflag is set, type {0}!!", pa->err);
						return -pa->err;
					}
					if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ACK) != 0)
					{
						pa->Hdr.Payloadlen = Swap32(pa->Hdr.Payloadlen);
						pa->Hdr.Checksum = Swap16(pa->Hdr.Checksum);
						if (pa->Hdr.Payloadlen != 0)
						{
							System.Console.WriteLine(TAG + "StreamWrite data payload len {0} != 0", pa->Hdr.Payloadlen);
							ClearInBuffer(sp);
							return -1;
						}

						if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_CHECK) != 0)
						{
							if (CheckSum16(cmd_dataB, HEADER_LENGTH) != 0xFFFF)
							{
								System.Console.WriteLine(TAG + "StreamWrite data response checksum error");
								return -1;
							}
						}
					}
					System.Console.WriteLine(TAG + "StreamWrite data done!!");
				}
			}
			return 0;
		}

		/* sequential read memory */
		public static unsafe int StreamRead(SerialPort sp, byte[] data, uint addr, uint len)
		{
			// The payload is 1 + 4 + 4 = 9 bytes.
			uint CmdLen = (uint)(Marshal.SizeOf(typeof(CmdSeqRead)) - HEADER_LENGTH);
			byte[] cmd_dataB = new byte[HEADER_LENGTH + CmdLen];

			fixed (byte* B = cmd_dataB)
			{
				CmdSeqRead* pc = (CmdSeqRead*)B;
				CmdAck* pa = (CmdAck*)B;

				pc->Hdr.Magic = HEADER_MAGIC;
				pc->Hdr.Flags = CMDFlag.MBOOT_HFLAG_CHECK;
				pc->Hdr.Version = 0;
				pc->Hdr.Checksum = 0;
				pc->Hdr.Payloadlen = CmdLen;
				pc->CmdID = CmdID.MBOOT_CMDID_SEQRD;
				pc->Addr = addr;
				pc->Dlen = len;
				pc->Hdr.Checksum = (UInt16)~CheckSum16(cmd_dataB, HEADER_LENGTH + CmdLen);

				pc->Hdr.Payloadlen = Swap32(pc->Hdr.Payloadlen);
				pc->Addr = Swap32(pc->Addr);
				pc->Dlen = Swap32(pc->Dlen);
				pc->Hdr.Checksum = Swap16(pc->Hdr.Checksum);

				ClearInBuffer(sp);
				SendData(sp, cmd_dataB, 0, HEADER_LENGTH + CmdLen);

				ReceiveData(sp, cmd_dataB, 0, HEADER_LENGTH);
				if (pa->Hdr.Magic != HEADER_MAGIC)
				{
					System.Console.WriteLine(TAG + "StreamRead invalid response!!");
					ClearInBuffer(sp);
					return -1;
				}
				if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ERROR) != 0)
				{
					ReceiveData(sp, cmd_dataB, HEADER_LENGTH, 1);
					System.Console.WriteLine(TAG + "StreamRead cmd response eflag is set, type {0}!!", pa->err);
					return -pa->err;
				}
				if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ACK) != 0)
				{
					pa->Hdr.Payloadlen = Swap32(pa->Hdr.Payloadlen);
					pa->Hdr.Checksum = Swap16(pa->Hdr.Checksum);
					// The reply payload length must equal len.
					if (pa->Hdr.Payloadlen != len)
					{
						System.Console.WriteLine(TAG + "StreamRead data payload len {0} != {1}", pa->Hdr.Payloadlen, len);
						ClearInBuffer(sp);
						return -1;
					}

					// The data goes straight into the caller's array rather than after the header,
					// so the checksum below is taken in two parts.
					ReceiveData(sp, data, 0, len);
					if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_CHECK) != 0)
					{
						// The header sum and the data sum are added and must give 0xFFFF. When
						// this test fails, data already holds the received bytes.
						if (CheckSum16(cmd_dataB, HEADER_LENGTH) + CheckSum16(data, len) != 0xFFFF)
						{
							System.Console.WriteLine(TAG + "StreamRead response data checksum error");
							return -1;
						}
					}

					System.Console.WriteLine(TAG + "StreamRead data done!!");
				}
			}

			return 0;
		}

		/* set mboot uart lcr */
		public static unsafe int SetUart(SerialPort sp, uint lcr)
		{
			// The payload is 1 + 4 = 5 bytes.
			uint CmdLen = (uint)(Marshal.SizeOf(typeof(CmdSetUart)) - HEADER_LENGTH);
			byte[] cmd_dataB = new byte[HEADER_LENGTH + CmdLen];
			fixed(byte* B = cmd_dataB)
			{
				CmdSetUart* pc = (CmdSetUart*)B;
				CmdAck* pa = (CmdAck*)B;

				pc->Hdr.Magic = HEADER_MAGIC;
				pc->Hdr.Flags = CMDFlag.MBOOT_HFLAG_CHECK;
				pc->Hdr.Version = 0;
				pc->Hdr.Checksum = 0;
				pc->Hdr.Payloadlen = CmdLen;
				pc->CmdID = CmdID.MBOOT_CMDID_SETUART;
				// The top byte selects the option (see UART_CFG), and the low 24 bits carry the
				// baud rate.
				pc->Lcr = lcr;
				pc->Hdr.Checksum = (UInt16)~CheckSum16(cmd_dataB, HEADER_LENGTH + CmdLen);

				pc->Hdr.Payloadlen = Swap32(pc->Hdr.Payloadlen);
				pc->Hdr.Checksum = Swap16(pc->Hdr.Checksum);
				pc->Lcr = Swap32(pc->Lcr);

				ClearInBuffer(sp);
				SendData(sp, cmd_dataB, 0, HEADER_LENGTH + CmdLen);

				ReceiveData(sp, cmd_dataB, 0, HEADER_LENGTH);
				if (pa->Hdr.Magic != HEADER_MAGIC)
				{
					System.Console.WriteLine(TAG + "SetUart invalid response!!");
					ClearInBuffer(sp);
					return -1;
				}
				if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ERROR) != 0)
				{
					ReceiveData(sp, cmd_dataB, HEADER_LENGTH, 1);
					System.Console.WriteLine(TAG + "SetUart response eflag is set, type {0}!!", pa->err);
					return -pa->err;
				}
				if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ACK) != 0)
				{
					pa->Hdr.Payloadlen = Swap32(pa->Hdr.Payloadlen);
					pa->Hdr.Checksum = Swap16(pa->Hdr.Checksum);
					if (pa->Hdr.Payloadlen != 0)
					{
						System.Console.WriteLine(TAG + "SetUart response payload len {0} != 0", pa->Hdr.Payloadlen);
						ClearInBuffer(sp);
						return -1;
					}
					if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_CHECK) != 0)
					{
						if (CheckSum16(cmd_dataB, HEADER_LENGTH) != 0xFFFF)
						{
							System.Console.WriteLine(TAG + "SetUart response checksum error");
							return -1;
						}
					}

					// After the ack, the host moves to the new rate, lcr & 0x00FFFFFF (0x0101C200
					// gives 115200). It then repeats 5-second SyncDevice rounds with no limit, so
					// the call does not return until a handshake succeeds.
					System.Console.WriteLine(TAG + "SetUart done!!");
					/* host side also need to reconfigure the uart baudrate */
					sp.BaudRate = (int)(lcr & 0x00FFFFFF);
					/* synchronizing with mboot device */
					while (SyncDevice(sp, 5000) == false);
				}
			}
			return 0;	
		}

		/* enable/disable jtag */
		public static unsafe int SetJtag(SerialPort sp, byte mode)
		{
			// The payload is the command byte and the mode byte: 2 bytes.
			uint CmdLen = (uint)(Marshal.SizeOf(typeof(CmdSetJTAG)) - HEADER_LENGTH);
			byte[] cmd_resp = new byte[HEADER_LENGTH + CmdLen];

			fixed (byte* B = cmd_resp)
			{
				CmdSetJTAG* pc = (CmdSetJTAG*)B;
				CmdAck* pa = (CmdAck *)B;

				pc->Hdr.Magic = HEADER_MAGIC;
				pc->Hdr.Flags = CMDFlag.MBOOT_HFLAG_CHECK;
				pc->Hdr.Version = 0;
				pc->Hdr.Checksum = 0;
				pc->Hdr.Payloadlen = CmdLen;
				pc->CmdID = CmdID.MBOOT_CMDID_SETJTAG;
				// A single byte needs no swap; only Payloadlen and Checksum are swapped below.
				pc->Mode = mode;
				pc->Hdr.Checksum = (UInt16)~CheckSum16(cmd_resp, HEADER_LENGTH + CmdLen);

				pc->Hdr.Payloadlen = Swap32(pc->Hdr.Payloadlen);
				pc->Hdr.Checksum = Swap16(pc->Hdr.Checksum);

				ClearInBuffer(sp);
				SendData(sp, cmd_resp, 0, HEADER_LENGTH + CmdLen);

				ReceiveData(sp, cmd_resp, 0, HEADER_LENGTH);
				if (pa->Hdr.Magic != HEADER_MAGIC)
				{
					System.Console.WriteLine(TAG + "SetJtag invalid response!!");
					ClearInBuffer(sp);
					return -1;
				}
				if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ERROR) != 0)
				{
					ReceiveData(sp, cmd_resp, HEADER_LENGTH, 1);
					System.Console.WriteLine(TAG + "SetJtag response eflag is set, type {0}!!", pa->err);
					return -pa->err;
				}
				if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ACK) != 0)
				{
					pa->Hdr.Payloadlen = Swap32(pa->Hdr.Payloadlen);
					pa->Hdr.Checksum = Swap16(pa->Hdr.Checksum);
					if (pa->Hdr.Payloadlen != 0)
					{
						System.Console.WriteLine(TAG + "SetJtag response payload len {0} != 0", pa->Hdr.Payloadlen);
						ClearInBuffer(sp);
						return -1;
					}

					if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_CHECK) != 0)
					{
						if (CheckSum16(cmd_resp, HEADER_LENGTH) != 0xFFFF)
						{
							System.Console.WriteLine(TAG + "SetJtag response checksum error");
							return -1;
						}
					}
					System.Console.WriteLine(TAG + "SetJTAG done!!");
				}
			}
			return 0;
		}

		/* reboot the system */
		public static unsafe int SysReboot(SerialPort sp)
		{
			// The payload is just the command byte, so the frame is 13 bytes.
			uint CmdLen = (uint)sizeof(CmdID);
			byte[] cmd_resp = new byte[HEADER_LENGTH + CmdLen];

			fixed (byte* B = cmd_resp)
			{
				// CmdSetJTAG is used only for its header and CmdID offsets; Mode, at offset 13,
				// lies past this 13-byte buffer and is never written.
				CmdSetJTAG* pc = (CmdSetJTAG*)B;
				CmdAck* pa = (CmdAck*)B;

				pc->Hdr.Magic = HEADER_MAGIC;
				pc->Hdr.Flags = CMDFlag.MBOOT_HFLAG_CHECK;
				pc->Hdr.Version = 0;
				pc->Hdr.Checksum = 0;
				pc->Hdr.Payloadlen = CmdLen;
				pc->CmdID = CmdID.MBOOT_CMDID_REBOOT;
				pc->Hdr.Checksum = (UInt16)~CheckSum16(cmd_resp, HEADER_LENGTH + CmdLen);

				pc->Hdr.Payloadlen = Swap32(pc->Hdr.Payloadlen);
				pc->Hdr.Checksum = Swap16(pc->Hdr.Checksum);

				ClearInBuffer(sp);
				SendData(sp, cmd_resp, 0, HEADER_LENGTH + CmdLen);

				ReceiveData(sp, cmd_resp, 0, HEADER_LENGTH);
				if (pa->Hdr.Magic != HEADER_MAGIC)
				{
					System.Console.WriteLine(TAG + "SysReboot invalid response!!");
					ClearInBuffer(sp);
					return -1;
				}
				if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ERROR) != 0)
				{
					ReceiveData(sp, cmd_resp, HEADER_LENGTH, 1);
					System.Console.WriteLine(TAG + "SysReboot response eflag is set, type {0}!!", pa->err);
					return -pa->err;
				}
				if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ACK) != 0)
				{
					pa->Hdr.Payloadlen = Swap32(pa->Hdr.Payloadlen);
					pa->Hdr.Checksum = Swap16(pa->Hdr.Checksum);
					if (pa->Hdr.Payloadlen != 0)
					{
						System.Console.WriteLine(TAG + "SysReboot response payload len {0} != 0", pa->Hdr.Payloadlen);
						ClearInBuffer(sp);
						return -1;
					}

					if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_CHECK) != 0)
					{
						if (CheckSum16(cmd_resp, HEADER_LENGTH) != 0xFFFF)
						{
							System.Console.WriteLine(TAG + "SysReboot response checksum error");
							return -1;
						}
					}
					System.Console.WriteLine(TAG + "Now the system will reboot...!!");
				}
			}

			return 0;
		}

		/* change cpu pc */
		public static unsafe int SetPC(SerialPort sp, uint pc)
		{
			// The payload is 1 + 4 = 5 bytes.
			uint CmdLen = (uint)(Marshal.SizeOf(typeof(CmdSysCtrl)) - HEADER_LENGTH);
			byte[] cmd_resp = new byte[HEADER_LENGTH + CmdLen];

			fixed (byte* B = cmd_resp)
			{
				CmdSysCtrl* spc = (CmdSysCtrl*)B;
				CmdAck* pa = (CmdAck *)B;

				spc->Hdr.Magic = HEADER_MAGIC;
				spc->Hdr.Flags = CMDFlag.MBOOT_HFLAG_CHECK;
				spc->Hdr.Version = 0;
				spc->Hdr.Checksum = 0;
				spc->Hdr.Payloadlen = CmdLen;
				spc->CmdID = CmdID.MBOOT_CMDID_SETPC;
				spc->Arg = pc;
				spc->Hdr.Checksum = (UInt16)~CheckSum16(cmd_resp, HEADER_LENGTH + CmdLen);

				spc->Hdr.Payloadlen = Swap32(spc->Hdr.Payloadlen);
				spc->Hdr.Checksum = Swap16(spc->Hdr.Checksum);
				// Arg is swapped after the checksum, like every 32-bit field.
				spc->Arg = Swap32(spc->Arg);

				ClearInBuffer(sp);
				SendData(sp, cmd_resp, 0, HEADER_LENGTH + CmdLen);

				ReceiveData(sp, cmd_resp, 0, HEADER_LENGTH);
				if (pa->Hdr.Magic != HEADER_MAGIC)
				{
					System.Console.WriteLine(TAG + "SetPC invalid response!!");
					ClearInBuffer(sp);
					return -1;
				}
				if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ERROR) != 0)
				{
					ReceiveData(sp, cmd_resp, HEADER_LENGTH, 1);
					System.Console.WriteLine(TAG + "SetPC response eflag is set, type {0}!!", pa->err);
					return -pa->err;
				}
				if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ACK) != 0)
				{
					pa->Hdr.Payloadlen = Swap32(pa->Hdr.Payloadlen);
					pa->Hdr.Checksum = Swap16(pa->Hdr.Checksum);
					if (pa->Hdr.Payloadlen != 0)
					{
						System.Console.WriteLine(TAG + "SetPC response payload len {0} != 0", pa->Hdr.Payloadlen);
						ClearInBuffer(sp);
						return -1;
					}
					if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_CHECK) != 0)
					{
						if (CheckSum16(cmd_resp, HEADER_LENGTH) != 0xFFFF)
						{
							System.Console.WriteLine(TAG + "SetPC response checksum error");
							return -1;
						}
					}
					System.Console.WriteLine(TAG + "SetPC done, the system will jump to {0}!!", Convert.ToString(pc, 16));
				}
			}

			return 0;
		}

		/* set check */
		public static unsafe int SetCheckCS(SerialPort sp, byte check)
		{
			// The payload is 2 bytes: the command byte and the mode.
			uint CmdLen = (uint)(Marshal.SizeOf(typeof(CmdSetCks)) - HEADER_LENGTH);
			byte[] cmd_resp = new byte[HEADER_LENGTH + CmdLen];

			fixed (byte* B = cmd_resp)
			{
				CmdSetCks* pc = (CmdSetCks*)B;
				CmdAck* pa = (CmdAck *)B;

				pc->Hdr.Magic = HEADER_MAGIC;
				pc->Hdr.Flags = CMDFlag.MBOOT_HFLAG_CHECK;
				pc->Hdr.Version = 0;
				pc->Hdr.Checksum = 0;
				pc->Hdr.Payloadlen = CmdLen;
				pc->CmdID = CmdID.MBOOT_CMDID_SETCKCS;
				pc->Mode = check;
				pc->Hdr.Checksum = (UInt16)~CheckSum16(cmd_resp, HEADER_LENGTH + CmdLen);

				pc->Hdr.Payloadlen = Swap32(pc->Hdr.Payloadlen);
				pc->Hdr.Checksum = Swap16(pc->Hdr.Checksum);

				ClearInBuffer(sp);
				SendData(sp, cmd_resp, 0, HEADER_LENGTH + CmdLen);

				ReceiveData(sp, cmd_resp, 0, HEADER_LENGTH);
				if (pa->Hdr.Magic != HEADER_MAGIC)
				{
					System.Console.WriteLine(TAG + "SetCheckCS invalid response!!");
					ClearInBuffer(sp);
					return -1;
				}
				if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ERROR) != 0)
				{
					ReceiveData(sp, cmd_resp, HEADER_LENGTH, 1);
					System.Console.WriteLine(TAG + "SetCheckCS response eflag is set, type {0}!!", pa->err);
					return -pa->err;
				}
				if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ACK) != 0)
				{
					pa->Hdr.Payloadlen = Swap32(pa->Hdr.Payloadlen);
					pa->Hdr.Checksum = Swap16(pa->Hdr.Checksum);
					if (pa->Hdr.Payloadlen != 0)
					{
						System.Console.WriteLine(TAG + "SetCheckCS response payload len {0} != 0", pa->Hdr.Payloadlen);
						ClearInBuffer(sp);
						return -1;
					}

					if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_CHECK) != 0)
					{
						if (CheckSum16(cmd_resp, HEADER_LENGTH) != 0xFFFF)
						{
							System.Console.WriteLine(TAG + "SetCheckCS response checksum error");
							return -1;
						}
					}
					System.Console.WriteLine(TAG + "SetCheckCS done!!");
				}
			}
			return 0;
		}

		/* get flash information */
		public static unsafe int FlashGetInfo(SerialPort sp, byte[] info)
		{
			// The payload is the command byte alone, 1 byte.
			uint CmdLen = (uint)(Marshal.SizeOf(typeof(CmdFlashGetInfo)) - HEADER_LENGTH);
			byte[] cmd_ackB = new byte[HEADER_LENGTH + CmdLen];

			fixed (byte* B = cmd_ackB)
			{
				CmdFlashGetInfo* pc = (CmdFlashGetInfo*)B;
				CmdAck* pa = (CmdAck *)B;

				pc->Hdr.Magic = HEADER_MAGIC;
				pc->Hdr.Flags = CMDFlag.MBOOT_HFLAG_CHECK;
				pc->Hdr.Version = 0;
				pc->Hdr.Checksum = 0;
				pc->Hdr.Payloadlen = CmdLen;
				pc->CmdID = CmdID.MBOOT_CMDID_FLASH_GETINFO;
				pc->Hdr.Checksum = (UInt16)~CheckSum16(cmd_ackB, HEADER_LENGTH + CmdLen);

				pc->Hdr.Payloadlen = Swap32(pc->Hdr.Payloadlen);
				pc->Hdr.Checksum = Swap16(pc->Hdr.Checksum);

				ClearInBuffer(sp);
				SendData(sp, cmd_ackB, 0, HEADER_LENGTH + CmdLen);

				ReceiveData(sp, cmd_ackB, 0, HEADER_LENGTH);
				if (pa->Hdr.Magic != HEADER_MAGIC)
				{
					System.Console.WriteLine(TAG + "FlashGetInfo invalid response!!");
					ClearInBuffer(sp);
					return -1;
				}
				if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ERROR) != 0)
				{
					ReceiveData(sp, cmd_ackB, HEADER_LENGTH, 1);
					System.Console.WriteLine(TAG + "FlashGetInfo response eflag is set, type {0}!!", pa->err);
					return -pa->err;
				}
				if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ACK) != 0)
				{
					pa->Hdr.Payloadlen = Swap32(pa->Hdr.Payloadlen);
					pa->Hdr.Checksum = Swap16(pa->Hdr.Checksum);
					// Unlike the other commands, this reply must carry a payload.
					if (pa->Hdr.Payloadlen == 0)
					{
						System.Console.WriteLine(TAG + "FlashGetInfo response payload len {0} == 0 ", pa->Hdr.Payloadlen);
						ClearInBuffer(sp);
						return -1;
					}

					// The payload is read and verified only when info can hold it. Otherwise its
					// bytes stay in the port until the next command's ClearInBuffer discards them,
					// and 0 is still returned.
					if(info.Length >= pa->Hdr.Payloadlen)
					{
						ReceiveData(sp, info, 0, pa->Hdr.Payloadlen);
						if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_CHECK) != 0)
						{
							// Split checksum as in StreamRead: the header sum plus the info sum
							// must give 0xFFFF.
							if (CheckSum16(cmd_ackB, HEADER_LENGTH) + CheckSum16(info, pa->Hdr.Payloadlen) != 0xFFFF)
							{
								System.Console.WriteLine(TAG + "FlashGetInfo response checksum error");
								return -1;
							}
						}
					}
					System.Console.WriteLine(TAG + "FlashGetInfo done!!");
				}
			}
			return 0;
		}

		/* erase flash */
		public static unsafe int FlashErase(SerialPort sp, FLASHEraseCmd ecmd, uint addr)
		{
			// A chip erase sends the command byte and the erase type (2 bytes); the other types
			// add the 4-byte Addr (6 bytes).
			uint CmdLen = (uint)(ecmd == FLASHEraseCmd.MBOOT_FLASH_ECMD_CHIP ? 2 : 6);

			byte[] cmd_ackB = new byte[HEADER_LENGTH + CmdLen];
			Console.WriteLine(TAG + "Flash Erase, addr {0}", Convert.ToString(addr, 16));
			fixed (byte* B = cmd_ackB)
			{
				CmdFlashErase* pe = (CmdFlashErase*)B;
				CmdAck* pa = (CmdAck *)B;

				pe->Hdr.Magic = HEADER_MAGIC;
				pe->Hdr.Flags = CMDFlag.MBOOT_HFLAG_CHECK;
				pe->Hdr.Version = 0;
				pe->Hdr.Checksum = 0;
				pe->Hdr.Payloadlen = CmdLen;
				pe->CmdID = CmdID.MBOOT_CMDID_FLASH_ERASE;
				pe->EraseCmd = ecmd;
				// For a chip erase the buffer ends at offset 14, where Addr would start, so Addr
				// is written and swapped only for the sized erases.
				if(ecmd != FLASHEraseCmd.MBOOT_FLASH_ECMD_CHIP)
				{
					pe->Addr = addr;
				}
				pe->Hdr.Checksum = (UInt16)~CheckSum16(cmd_ackB, HEADER_LENGTH + CmdLen);

				pe->Hdr.Payloadlen = Swap32(pe->Hdr.Payloadlen);
				pe->Hdr.Checksum = Swap16(pe->Hdr.Checksum);
				if(ecmd != FLASHEraseCmd.MBOOT_FLASH_ECMD_CHIP)
				{
					pe->Addr = Swap32(pe->Addr);
				}

				ClearInBuffer(sp);
				SendData(sp, cmd_ackB, 0, HEADER_LENGTH + CmdLen);

				ReceiveData(sp, cmd_ackB, 0, HEADER_LENGTH);
				if (pa->Hdr.Magic != HEADER_MAGIC)
				{
					System.Console.WriteLine(TAG + "FlashErase invalid response!!");
					ClearInBuffer(sp);
					return -1;
				}
				if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ERROR) != 0)
				{
					ReceiveData(sp, cmd_ackB, HEADER_LENGTH, 1);
					System.Console.WriteLine(TAG + "FlashErase response eflag is set, type {0}!!", pa->err);
					return -pa->err;
				}
				if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ACK) != 0)
				{
					pa->Hdr.Payloadlen = Swap32(pa->Hdr.Payloadlen);
					pa->Hdr.Checksum = Swap16(pa->Hdr.Checksum);
					if (pa->Hdr.Payloadlen != 0)
					{
						System.Console.WriteLine(TAG + "FlashErase response payload len {0} != 0 ", pa->Hdr.Payloadlen);
						ClearInBuffer(sp);
						return -1;
					}
					if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_CHECK) != 0)
					{
						if (CheckSum16(cmd_ackB, HEADER_LENGTH) != 0xFFFF)
						{
							System.Console.WriteLine(TAG + "FlashErase response checksum error");
							return -1;
						}
					}
					System.Console.WriteLine(TAG + "FlashErase done!!");
				}
			}
			return 0;
		}

		/* flash write */
		public static unsafe int FlashWrite(SerialPort sp, byte[] data, uint sector, uint nsecs)
		{
			// The payload is 1 + 4 + 4 + 2 = 11 bytes.
			uint CmdLen = (uint)(Marshal.SizeOf(typeof(CmdFlashWrite)) - HEADER_LENGTH);

			byte[] cmd_ackB = new byte[HEADER_LENGTH + CmdLen];
			// One chunk is 32 sectors of 512 bytes.
			int oncesz = 16384; /* 16*1024 */
			// Splits nsecs into full 32-sector chunks and a remainder. For example, nsecs 70 gives
			// times 2 (sectors +0 and +32) and remain 6, sent as sectors +64 to +69 with 3072
			// bytes taken from data offset 32768.
			int times = (int)nsecs >> 5;
			int remain = (int)nsecs & 31;
			int i = 0;

			System.Console.WriteLine(TAG + "Flash Write, sector {0} nsecs {1}, 16kn {2} remain {3}", sector, nsecs, times, remain);
			fixed (byte* B = cmd_ackB)
			{
				CmdFlashWrite* pf = (CmdFlashWrite*)B;
				CmdAck* pa = (CmdAck*)B;
				// Staging buffer for one chunk, reused for every chunk and for the remainder.
				byte[] writeB = new byte[oncesz];

				/* write every 16KB */
				for (i = 0; i < times; ++i)
				{
					System.Console.WriteLine(TAG + "Write, sector {0} num {1}", sector + 32 * i, 32);
					// The whole command is rebuilt on each pass, because the previous reply
					// overwrote the buffer and left the fields swapped.
					pf->Hdr.Magic = HEADER_MAGIC;
					pf->Hdr.Flags = CMDFlag.MBOOT_HFLAG_CHECK;
					pf->Hdr.Version = 0;
					pf->Hdr.Checksum = 0;
					pf->Hdr.Payloadlen = CmdLen;
					pf->CmdID = CmdID.MBOOT_CMDID_FLASH_WRITE;
					pf->Sector = (uint)(sector + 32 * i);
					pf->SecNum = 32;
					// Takes chunk i from data; data must hold nsecs * 512 bytes.
					Buffer.BlockCopy(data, i * oncesz, writeB, 0, oncesz);
					// Dcs covers the chunk, because the chunk arrives at the device without a
					// header of its own.
					pf->Dcs = (UInt16)~CheckSum16(writeB, (uint)oncesz);
					pf->Hdr.Checksum = (UInt16)~CheckSum16(cmd_ackB, HEADER_LENGTH + CmdLen);

					pf->Hdr.Payloadlen = Swap32(pf->Hdr.Payloadlen);
					pf->Sector = Swap32(pf->Sector);
					pf->SecNum = Swap32(pf->SecNum);
					pf->Dcs = Swap16(pf->Dcs);
					pf->Hdr.Checksum = Swap16(pf->Hdr.Checksum);

					ClearInBuffer(sp);
					SendData(sp, cmd_ackB, 0, HEADER_LENGTH + CmdLen);

					ReceiveData(sp, cmd_ackB, 0, HEADER_LENGTH);
					if (pa->Hdr.Magic != HEADER_MAGIC)
					{
						System.Console.WriteLine(TAG + "FlashWrite invalid response!!");
						ClearInBuffer(sp);
						return -1;
					}
					if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ERROR) != 0)
					{
						ReceiveData(sp, cmd_ackB, HEADER_LENGTH, 1);
						System.Console.WriteLine(TAG + "FlashWrite sector {0} failed(cmd), eflag is set, type {1}!!", sector + 32 * i, pa->err);
						return -pa->err;
					}
					if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ACK) != 0)
					{
						pa->Hdr.Payloadlen = Swap32(pa->Hdr.Payloadlen);
						pa->Hdr.Checksum = Swap16(pa->Hdr.Checksum);
						if (pa->Hdr.Payloadlen != 0)
						{
							System.Console.WriteLine(TAG + "FlashWrite cmdresp payload len {0} != 0 ", pa->Hdr.Payloadlen);
							ClearInBuffer(sp);
							return -1;
						}

						if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_CHECK) != 0)
						{
							if (CheckSum16(cmd_ackB, HEADER_LENGTH) != 0xFFFF)
							{
								System.Console.WriteLine(TAG + "FlashWrite cmd response checksum error");
								return -1;
							}
						}

						// Chunk data is sent only after the command ack, and a second reply header
						// then acknowledges it.
						SendData(sp, writeB, 0, (uint)oncesz);

						ReceiveData(sp, cmd_ackB, 0, HEADER_LENGTH);
						if (pa->Hdr.Magic != HEADER_MAGIC)
						{
							System.Console.WriteLine(TAG + "FlashWrite data invalid response!!");
							ClearInBuffer(sp);
							return -1;
						}
						if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ERROR) != 0)
						{
							ReceiveData(sp, cmd_ackB, HEADER_LENGTH, 1);
							System.Console.WriteLine(TAG + "FlashWrite sector {0} failed(data), eflag is set, type {1}!!", sector + 32 * i, pa->err);
							return -pa->err;
						}
						if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ACK) != 0)
						{
							pa->Hdr.Payloadlen = Swap32(pa->Hdr.Payloadlen);
							pa->Hdr.Checksum = Swap16(pa->Hdr.Checksum);
							if (pa->Hdr.Payloadlen != 0)
							{
								System.Console.WriteLine(TAG + "FlashWrite dataresp payload len {0} != 0 ", pa->Hdr.Payloadlen);
								ClearInBuffer(sp);
								return -1;
							}

							if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_CHECK) != 0)
							{
								if (CheckSum16(cmd_ackB, HEADER_LENGTH) != 0xFFFF)
								{
									System.Console.WriteLine(TAG + "FlashWrite data response checksum error");
									return -1;
								}
							}
						}
					}
				}
				/* left not enough 16KB */
				if (remain != 0)
				{
					// After the loop i equals times, so both the sector index and the data offset
					// point just past the last full chunk.
					System.Console.WriteLine(TAG + "Write, sector {0} num {1}", sector + 32 * i, remain);
					pf->Hdr.Magic = HEADER_MAGIC;
					pf->Hdr.Flags = CMDFlag.MBOOT_HFLAG_CHECK;
					pf->Hdr.Version = 0;
					pf->Hdr.Checksum = 0;
					pf->Hdr.Payloadlen = CmdLen;
					pf->CmdID = CmdID.MBOOT_CMDID_FLASH_WRITE;
					pf->Sector = (uint)(sector + 32 * i);
					pf->SecNum = (uint)remain;
					// Only remain * 512 bytes are staged and checksummed; the rest of writeB holds
					// bytes from earlier chunks that are never sent.
					Buffer.BlockCopy(data, i * oncesz, writeB, 0, remain * 512);
					pf->Dcs = (UInt16)~CheckSum16(writeB, (uint)(remain * 512));
					pf->Hdr.Checksum = (UInt16)~CheckSum16(cmd_ackB, HEADER_LENGTH + CmdLen);

					pf->Hdr.Payloadlen = Swap32(pf->Hdr.Payloadlen);
					pf->Sector = Swap32(pf->Sector);
					pf->SecNum = Swap32(pf->SecNum);
					pf->Dcs = Swap16(pf->Dcs);
					pf->Hdr.Checksum = Swap16(pf->Hdr.Checksum);

					ClearInBuffer(sp);
					SendData(sp, cmd_ackB, 0, HEADER_LENGTH + CmdLen);

					ReceiveData(sp, cmd_ackB, 0, HEADER_LENGTH);
					if (pa->Hdr.Magic != HEADER_MAGIC)
					{
						System.Console.WriteLine(TAG + "FlashWrite cmd invalid response!!");
						ClearInBuffer(sp);
						return -1;
					}
					if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ERROR) != 0)
					{
						ReceiveData(sp, cmd_ackB, HEADER_LENGTH, 1);
						System.Console.WriteLine(TAG + "FlashWrite sector {0} failed, eflag is set(cmd), type {1}!!", sector + 32 * i, pa->err);
						return -pa->err;
					}
					if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ACK) != 0)
					{
						pa->Hdr.Payloadlen = Swap32(pa->Hdr.Payloadlen);
						pa->Hdr.Checksum = Swap16(pa->Hdr.Checksum);
						if (pa->Hdr.Payloadlen != 0)
						{
							System.Console.WriteLine(TAG + "FlashWrite cmdresp payload len {0} != 0 ", pa->Hdr.Payloadlen);
							ClearInBuffer(sp);
							return -1;
						}

						if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_CHECK) != 0)
						{
							if (CheckSum16(cmd_ackB, HEADER_LENGTH) != 0xFFFF)
							{
								System.Console.WriteLine(TAG + "FlashWrite cmd response checksum error");
								return -1;
							}
						}

						SendData(sp, writeB, 0, (uint)(remain * 512));

						ReceiveData(sp, cmd_ackB, 0, HEADER_LENGTH);
						if (pa->Hdr.Magic != HEADER_MAGIC)
						{
							System.Console.WriteLine(TAG + "FlashWrite data invalid response!!");
							ClearInBuffer(sp);
							return -1;
						}
						if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ERROR) != 0)
						{
							ReceiveData(sp, cmd_ackB, HEADER_LENGTH, 1);
							System.Console.WriteLine(TAG + "FlashWrite sector {0} failed(data), eflag is set, type {1}!!", sector + 32 * i, pa->err);
							return -pa->err;
						}
						if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ACK) != 0)
						{
							pa->Hdr.Payloadlen = Swap32(pa->Hdr.Payloadlen);
							pa->Hdr.Checksum = Swap16(pa->Hdr.Checksum);
							if (pa->Hdr.Payloadlen != 0)
							{
								System.Console.WriteLine(TAG + "FlashWrite dataresp payload len {0} != 0 ", pa->Hdr.Payloadlen);
								ClearInBuffer(sp);
								return -1;
							}

							if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_CHECK) != 0)
							{
								if (CheckSum16(cmd_ackB, HEADER_LENGTH) != 0xFFFF)
								{
									System.Console.WriteLine(TAG + "FlashWrite data response checksum error");
									return -1;
								}
							}
						}
					}
				}
			}

			// Also reached when nsecs is 0, after nothing has been sent.
			System.Console.WriteLine(TAG + "Flash Write done!!");
			return 0;
		}

		/* flash read */
		public static unsafe int FlashRead(SerialPort sp, byte[] data, uint sector, uint nsecs)
		{
			// The payload is 1 + 4 + 4 = 9 bytes.
			uint CmdLen = (uint)(Marshal.SizeOf(typeof(CmdFlashRead)) - HEADER_LENGTH);

			byte[] cmd_respB = new byte[HEADER_LENGTH + CmdLen];
			int oncesz = 16384; /* 16*1024 */
			// Same chunking as FlashWrite: 32 sectors, or 16384 bytes, per full request, followed
			// by remain sectors.
			int times = (int)nsecs >> 5;
			int remain = (int)nsecs & 31;
			int i = 0;

			Console.WriteLine(TAG + "Flash Read, sector {0} nsecs {1}, 16kn {2} remain {3}", sector, nsecs, times, remain);
			fixed (byte* B = cmd_respB)
			{
				CmdFlashRead* prd = (CmdFlashRead*)B;
				CmdAck* pa = (CmdAck*)B;
				// Receives each chunk before it is checked and copied into data.
				byte[] readbuf = new byte[oncesz];
				
				for (i = 0; i < times; ++i)
				{
					Console.WriteLine(TAG + "Read, sector {0} num {1}", sector + 32 * i, 32);
					prd->Hdr.Magic = HEADER_MAGIC;
					prd->Hdr.Flags = CMDFlag.MBOOT_HFLAG_CHECK;
					prd->Hdr.Version = 0;
					prd->Hdr.Checksum = 0;
					prd->Hdr.Payloadlen = CmdLen;
					prd->CmdID = CmdID.MBOOT_CMDID_FLASH_READ;
					prd->Sector = (uint)(sector + 32 * i);
					prd->SecNum = 32;
					// The request carries no data, so the checksum covers only the 21 command
					// bytes.
					prd->Hdr.Checksum = (UInt16)~CheckSum16(cmd_respB, HEADER_LENGTH + CmdLen);

					prd->Hdr.Payloadlen = Swap32(prd->Hdr.Payloadlen);
					prd->Sector = Swap32(prd->Sector);
					prd->SecNum = Swap32(prd->SecNum);
					prd->Hdr.Checksum = Swap16(prd->Hdr.Checksum);

					ClearInBuffer(sp);
					SendData(sp, cmd_respB, 0, HEADER_LENGTH + CmdLen);

					ReceiveData(sp, cmd_respB, 0, HEADER_LENGTH);
					if (pa->Hdr.Magic != HEADER_MAGIC)
					{
						System.Console.WriteLine(TAG + "FlashRead cmd invalid response!!");
						ClearInBuffer(sp);
						return -1;
					}
					if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ERROR) != 0)
					{
						ReceiveData(sp, cmd_respB, HEADER_LENGTH, 1);
						System.Console.WriteLine(TAG + "FlashRead sector {0} failed(cmd), eflag is set, type {1}!!", sector + 32 * i, pa->err);
						return -pa->err;
					}
					if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ACK) != 0)
					{
						pa->Hdr.Payloadlen = Swap32(pa->Hdr.Payloadlen);
						pa->Hdr.Checksum = Swap16(pa->Hdr.Checksum);
						// A full-chunk reply must carry exactly 16384 bytes.
						if (pa->Hdr.Payloadlen != oncesz)
						{
							System.Console.WriteLine(TAG + "FlashRead resp payload len {0} != 16384 ", pa->Hdr.Payloadlen);
							ClearInBuffer(sp);
							return -1;
						}
						ReceiveData(sp, readbuf, 0, (uint)oncesz);
						if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_CHECK) != 0)
						{
							// The header sum plus the chunk sum must give 0xFFFF.
							if (CheckSum16(cmd_respB, HEADER_LENGTH) + CheckSum16(readbuf, (uint)oncesz) != 0xFFFF)
							{
								System.Console.WriteLine(TAG + "FlashRead data checksum error");
								return -1;
							}
						}
						// Chunk i is placed at data offset i * 16384; data must hold nsecs * 512
						// bytes.
						Buffer.BlockCopy(readbuf, 0, data, i * oncesz, oncesz);
					}
				}
				if (remain != 0)
				{
					// i equals times here, so the remainder starts right after the full chunks.
					Console.WriteLine(TAG + "Read, sector {0} num {1}", sector + 32 * i, remain);
					prd->Hdr.Magic = HEADER_MAGIC;
					prd->Hdr.Flags = CMDFlag.MBOOT_HFLAG_CHECK;
					prd->Hdr.Version = 0;
					prd->Hdr.Checksum = 0;
					prd->Hdr.Payloadlen = CmdLen;
					prd->CmdID = CmdID.MBOOT_CMDID_FLASH_READ;
					prd->Sector = (uint)(sector + 32 * i);
					prd->SecNum = (uint)remain;
					prd->Hdr.Checksum = (UInt16)~CheckSum16(cmd_respB, HEADER_LENGTH + CmdLen);

					prd->Hdr.Payloadlen = Swap32(prd->Hdr.Payloadlen);
					prd->Sector = Swap32(prd->Sector);
					prd->SecNum = Swap32(prd->SecNum);
					prd->Hdr.Checksum = Swap16(prd->Hdr.Checksum);

					ClearInBuffer(sp);
					SendData(sp, cmd_respB, 0, HEADER_LENGTH + CmdLen);

					ReceiveData(sp, cmd_respB, 0, HEADER_LENGTH);
					if (pa->Hdr.Magic != HEADER_MAGIC)
					{
						System.Console.WriteLine(TAG + "FlashRead invalid response!!");
						ClearInBuffer(sp);
						return -1;
					}
					if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ERROR) != 0)
					{
						ReceiveData(sp, cmd_respB, HEADER_LENGTH, 1);
						System.Console.WriteLine(TAG + "FlashRead sector {0} failed(cmd), eflag is set, type {1}!!", sector + 32 * i, pa->err);
						return -pa->err;
					}
					if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_ACK) != 0)
					{
						pa->Hdr.Payloadlen = Swap32(pa->Hdr.Payloadlen);
						pa->Hdr.Checksum = Swap16(pa->Hdr.Checksum);
						// The remainder reply must carry remain * 512 bytes, for example 3072 for
						// 6 sectors.
						if (pa->Hdr.Payloadlen != remain*512)
						{
							System.Console.WriteLine(TAG + "FlashRead data payload len {0} != {1} ", pa->Hdr.Payloadlen, remain * 512);
							ClearInBuffer(sp);
							return -1;
						}
						ReceiveData(sp, readbuf, 0, (uint)(remain * 512));
						if ((pa->Hdr.Flags & CMDFlag.MBOOT_HFLAG_CHECK) != 0)
						{
							if (CheckSum16(cmd_respB, HEADER_LENGTH) + CheckSum16(readbuf, (uint)remain * 512) != 0xFFFF)
							{
								System.Console.WriteLine(TAG + "FlashRead data checksum error");
								return -1;
							}
						}
						Buffer.BlockCopy(readbuf, 0, data, i * oncesz, remain * 512);
					}
				}
			}

			System.Console.WriteLine(TAG + "Flash Read done!!");

			return 0;
		}
	}
}
