/*
 * Stand-in for the XR board's mboot bootloader: there is no board here.
 * It serves, on the serial port it is given, the protocol that
 * Model.MbootHost speaks, as worked out from MbootHost.cs: 'U' sync, memory
 * and sequential read/write on a device memory, flash info/erase/read/write
 * on a 4 MiB flash kept in a file, UART/JTAG/checksum settings, set PC and
 * reboot. Multi-byte fields are big-endian on the wire.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using Model;

namespace Stubs
{
	public class MbootDevice
	{
		public const int FLASH_SIZE = 4 * 1024 * 1024;
		public const int SECTOR_SIZE = 512;

		private const string TAG = "[MbootDevice]: ";

		private readonly SerialPort sp;
		private readonly FileStream flash;
		private readonly Dictionary<uint, byte> memory = new Dictionary<uint, byte>();
		private volatile bool stopped;
		private bool checksum = true;

		/* what SETJTAG, SETPC and REBOOT asked for */
		public byte Jtag { get; private set; }
		public uint PC { get; private set; }
		public bool Rebooted { get; private set; }

		public int BaudRate
		{
			get { return sp.BaudRate; }
		}

		public MbootDevice(string port, string flashFile)
		{
			flash = new FileStream(flashFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
			if (flash.Length != FLASH_SIZE)
				FillFlash(0, FLASH_SIZE, 0xFF); /* a new flash is erased */
			sp = new SerialPort(port, 115200, Parity.None, 8, StopBits.One);
			sp.ReadTimeout = 100;
			sp.Open();
		}

		/* serve the port until Stop() */
		public void Run()
		{
			byte[] hdr = new byte[MbootHost.HEADER_LENGTH];
			try
			{
				while (true)
				{
					Receive(hdr, 0, 1);
					if (hdr[0] == 'U')
					{
						sp.Write("OK");
						continue;
					}
					if (hdr[0] != (byte)(MbootHost.HEADER_MAGIC & 0xFF))
						continue;
					Receive(hdr, 1, MbootHost.HEADER_LENGTH - 1);
					if (BitConverter.ToUInt32(hdr, 0) != MbootHost.HEADER_MAGIC)
						continue;
					byte[] payload = new byte[Get32(hdr, 8)];
					Receive(payload, 0, payload.Length);
					Serve(payload);
				}
			}
			catch (TimeoutException)
			{
				/* stopped */
			}
			finally
			{
				sp.Close();
				flash.Close();
			}
		}

		public void Stop()
		{
			stopped = true;
		}

		private void Serve(byte[] p)
		{
			MbootHost.CmdID id = (MbootHost.CmdID)p[0];
			switch (id)
			{
				case MbootHost.CmdID.MBOOT_CMDID_READ1:
				case MbootHost.CmdID.MBOOT_CMDID_READ2:
				case MbootHost.CmdID.MBOOT_CMDID_READ4:
				case MbootHost.CmdID.MBOOT_CMDID_READ8:
					Print(id, "addr {0:x}", Get32(p, 1));
					Answer(ReadMemory(Get32(p, 1), 1u << ((int)id >> 1)));
					break;
				case MbootHost.CmdID.MBOOT_CMDID_WRITE1:
				case MbootHost.CmdID.MBOOT_CMDID_WRITE2:
				case MbootHost.CmdID.MBOOT_CMDID_WRITE4:
				case MbootHost.CmdID.MBOOT_CMDID_WRITE8:
					Print(id, "addr {0:x} len {1}", Get32(p, 1), p.Length - 5);
					WriteMemory(Get32(p, 1), p, 5, p.Length - 5);
					Answer(null);
					break;
				case MbootHost.CmdID.MBOOT_CMDID_SEQRD:
					Print(id, "addr {0:x} len {1}", Get32(p, 1), Get32(p, 5));
					Answer(ReadMemory(Get32(p, 1), Get32(p, 5)));
					break;
				case MbootHost.CmdID.MBOOT_CMDID_SEQWR:
					Print(id, "addr {0:x} len {1}", Get32(p, 1), Get32(p, 5));
					byte[] seq = ReceiveChecked(Get32(p, 5), Get16(p, 9));
					if (seq != null)
					{
						WriteMemory(Get32(p, 1), seq, 0, seq.Length);
						Answer(null);
					}
					break;
				case MbootHost.CmdID.MBOOT_CMDID_SETUART:
					Print(id, "lcr {0:x}", Get32(p, 1));
					Answer(null);
					sp.BaudRate = (int)(Get32(p, 1) & 0x00FFFFFF);
					break;
				case MbootHost.CmdID.MBOOT_CMDID_SETJTAG:
					Print(id, "mode {0}", p[1]);
					Jtag = p[1];
					Answer(null);
					break;
				case MbootHost.CmdID.MBOOT_CMDID_REBOOT:
					Print(id, "");
					Rebooted = true;
					Answer(null);
					break;
				case MbootHost.CmdID.MBOOT_CMDID_SETPC:
					Print(id, "pc {0:x}", Get32(p, 1));
					PC = Get32(p, 1);
					Answer(null);
					break;
				case MbootHost.CmdID.MBOOT_CMDID_SETCKCS:
					Print(id, "mode {0}", p[1]);
					Answer(null);
					checksum = p[1] != 0;
					break;
				case MbootHost.CmdID.MBOOT_CMDID_FLASH_GETINFO:
					Print(id, "size {0}", FLASH_SIZE);
					Answer(Put32(FLASH_SIZE));
					break;
				case MbootHost.CmdID.MBOOT_CMDID_FLASH_ERASE:
					EraseFlash((MbootHost.FLASHEraseCmd)p[1], p.Length > 2 ? Get32(p, 2) : 0);
					break;
				case MbootHost.CmdID.MBOOT_CMDID_FLASH_READ:
					Print(id, "sector {0} num {1}", Get32(p, 1), Get32(p, 5));
					if (InFlash(Get32(p, 1), Get32(p, 5)))
						Answer(ReadFlash(Get32(p, 1) * SECTOR_SIZE, Get32(p, 5) * SECTOR_SIZE));
					break;
				case MbootHost.CmdID.MBOOT_CMDID_FLASH_WRITE:
					Print(id, "sector {0} num {1}", Get32(p, 1), Get32(p, 5));
					if (!InFlash(Get32(p, 1), Get32(p, 5)))
						break;
					byte[] sectors = ReceiveChecked(Get32(p, 5) * SECTOR_SIZE, Get16(p, 9));
					if (sectors != null)
					{
						WriteFlash(Get32(p, 1) * SECTOR_SIZE, sectors);
						Answer(null);
					}
					break;
				default:
					Print(id, "unknown");
					Error(MbootHost.ErrorType.MBOOT_ERR_UNKNOWNCMD);
					break;
			}
		}

		private void EraseFlash(MbootHost.FLASHEraseCmd ecmd, uint addr)
		{
			int size;
			switch (ecmd)
			{
				case MbootHost.FLASHEraseCmd.MBOOT_FLASH_ECMD_CHIP:
					size = FLASH_SIZE;
					addr = 0;
					break;
				case MbootHost.FLASHEraseCmd.MBOOT_FLASH_ECMD_E4K:
					size = 4096;
					break;
				case MbootHost.FLASHEraseCmd.MBOOT_FLASH_ECMD_E16K:
					size = 16384;
					break;
				case MbootHost.FLASHEraseCmd.MBOOT_FLASH_ECMD_E64K:
					size = 65536;
					break;
				default:
					size = 0;
					break;
			}
			addr &= ~(uint)(size - 1); /* the block that holds addr */
			Print(MbootHost.CmdID.MBOOT_CMDID_FLASH_ERASE, "{0} addr {1:x} size {2}", ecmd, addr, size);
			if (size == 0 || (long)addr + size > FLASH_SIZE)
			{
				Error(MbootHost.ErrorType.MBOOT_ERR_INVALID);
				return;
			}
			FillFlash(addr, size, 0xFF);
			Answer(null);
		}

		/* a sector range inside the flash, else an error answer */
		private bool InFlash(uint sector, uint num)
		{
			if (((long)sector + num) * SECTOR_SIZE <= FLASH_SIZE)
				return true;
			Error(MbootHost.ErrorType.MBOOT_ERR_INVALID);
			return false;
		}

		/* ack the command, take its data and check it against Dcs */
		private byte[] ReceiveChecked(uint len, UInt16 dcs)
		{
			Answer(null);
			byte[] data = new byte[len];
			Receive(data, 0, data.Length);
			if ((UInt16)~CheckSum16(data, data.Length) == dcs)
				return data;
			Error(MbootHost.ErrorType.MBOOT_ERR_CHECKSUM);
			return null;
		}

		private byte[] ReadMemory(uint addr, uint len)
		{
			byte[] data = new byte[len];
			for (uint i = 0; i < len; i++)
				memory.TryGetValue(addr + i, out data[i]); /* never written: 0 */
			return data;
		}

		private void WriteMemory(uint addr, byte[] data, int offs, int len)
		{
			for (int i = 0; i < len; i++)
				memory[addr + (uint)i] = data[offs + i];
		}

		private byte[] ReadFlash(uint addr, uint len)
		{
			byte[] data = new byte[len];
			flash.Position = addr;
			for (int n = 0; n < len; )
				n += flash.Read(data, n, (int)len - n);
			return data;
		}

		private void WriteFlash(uint addr, byte[] data)
		{
			flash.Position = addr;
			flash.Write(data, 0, data.Length);
			flash.Flush();
		}

		private void FillFlash(uint addr, int len, byte value)
		{
			byte[] data = new byte[len];
			for (int i = 0; i < len; i++)
				data[i] = value;
			WriteFlash(addr, data);
		}

		/* ack, with the data that the command asked for */
		private void Answer(byte[] data)
		{
			Send(MbootHost.CMDFlag.MBOOT_HFLAG_ACK, data ?? new byte[0]);
		}

		private void Error(MbootHost.ErrorType err)
		{
			Send(MbootHost.CMDFlag.MBOOT_HFLAG_ERROR, new byte[] { (byte)err });
		}

		private void Send(MbootHost.CMDFlag flags, byte[] data)
		{
			byte[] hdr = new byte[MbootHost.HEADER_LENGTH];
			BitConverter.GetBytes(MbootHost.HEADER_MAGIC).CopyTo(hdr, 0);
			hdr[4] = (byte)(checksum ? flags | MbootHost.CMDFlag.MBOOT_HFLAG_CHECK : flags);
			if (checksum)
			{
				/* host order: the length little-endian, the checksum 0 */
				BitConverter.GetBytes((uint)data.Length).CopyTo(hdr, 8);
				UInt16 sum = (UInt16)~(CheckSum16(hdr, hdr.Length) + CheckSum16(data, data.Length));
				Put16(sum).CopyTo(hdr, 6);
			}
			Put32((uint)data.Length).CopyTo(hdr, 8);
			sp.Write(hdr, 0, hdr.Length);
			sp.Write(data, 0, data.Length);
		}

		/* MbootHost's checksum: little-endian 16-bit words, an odd last byte alone */
		public static UInt16 CheckSum16(byte[] data, int len)
		{
			UInt16 sum = 0;
			for (int i = 0; i + 1 < len; i += 2)
				sum += (UInt16)(data[i] | data[i + 1] << 8);
			if ((len & 1) != 0)
				sum += data[len - 1];
			return sum;
		}

		private void Receive(byte[] buf, int offs, int len)
		{
			while (len > 0)
			{
				try
				{
					int n = sp.Read(buf, offs, len);
					offs += n;
					len -= n;
				}
				catch (TimeoutException)
				{
					if (stopped)
						throw;
				}
			}
		}

		private static uint Get32(byte[] b, int offs)
		{
			return (uint)(b[offs] << 24 | b[offs + 1] << 16 | b[offs + 2] << 8 | b[offs + 3]);
		}

		private static UInt16 Get16(byte[] b, int offs)
		{
			return (UInt16)(b[offs] << 8 | b[offs + 1]);
		}

		private static byte[] Put32(uint d)
		{
			return new byte[] { (byte)(d >> 24), (byte)(d >> 16), (byte)(d >> 8), (byte)d };
		}

		private static byte[] Put16(UInt16 d)
		{
			return new byte[] { (byte)(d >> 8), (byte)d };
		}

		private static void Print(MbootHost.CmdID id, string format, params object[] args)
		{
			Console.WriteLine(TAG + id + " " + string.Format(format, args));
		}
	}
}
