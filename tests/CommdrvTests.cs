using System;
using System.IO;
using System.Text;
using QUATENOR.Commdrv;
using Xunit;
using static QUATENOR.Commdrv.CdrvLibNet;

namespace Talbezo.Tests
{
	/// <summary>
	/// QUATENOR.Commdrv on the stand-in driver in stubs/cdrv, whose COM ports have a loopback plug.
	/// </summary>
	public class CommdrvTests : IDisposable
	{
		// The driver's ports are shared by the whole test run: these tests keep to one no other class opens.
		const int Com = 9;

		readonly CdrvLibNet _Port = new CdrvLibNet();
		readonly string _Folder = Directory.CreateTempSubdirectory("commdrv").FullName;

		public void Dispose()
		{
			_Port.CloseComPort();
			Directory.Delete(_Folder, true);
		}

		[Fact]
		public void PortOpensConfiguresEchoesStringAndPacketAndCloses()
		{
			Assert.Equal(CommStatus.NoError, _Port.OpenComPort(Com, 4096, 4096));
			Assert.Equal(CommStatus.PortAlreadyOpen, _Port.OpenComPort(Com, 4096, 4096));
			Assert.Equal(CommStatus.NoError, _Port.SetPortCharacteristics(9600, Parity.None, Length.Eight, Stopbit.One, FlowControl.Software));

			_Port.PutString("ATI\r");
			Assert.Equal("ATI\r", _Port.GetString());
			byte[] packet = { 0x02, 0x00, 0xFF, 0x03 };
			byte[] back = new byte[4];
			Assert.Equal(4, _Port.PutPacket(packet, 4));
			Assert.Equal(4, _Port.GetPacket(back, 4));
			Assert.Equal(packet, back);

			Assert.Equal(CommStatus.NoError, _Port.CloseComPort());
			Assert.Equal(CommStatus.PortNotOpen, _Port.CloseComPort());
		}

		[Fact]
		public void FileSentIsReceivedIntoFolderWithFileXferInfo()
		{
			byte[] data = new byte[300];
			new Random(3).NextBytes(data);
			File.WriteAllBytes(Path.Combine(_Folder, "smit.bin"), data);
			string received = Directory.CreateDirectory(Path.Combine(_Folder, "received")).FullName;
			Assert.Equal(CommStatus.NoError, _Port.OpenComPort(Com, 4096, 4096));

			Assert.Equal(CommStatus.NoError, _Port.SendFiles(FileXferProt.Xmodem, Path.Combine(_Folder, "smit.bin"), false));
			Assert.Equal(CommStatus.NoError, _Port.FileXfer(FileXferCmd.Transfer, FileXferDir.Receive, FileXferProt.Xmodem, received, out FileXferInfo info));

			Assert.Equal(data, File.ReadAllBytes(Path.Combine(received, "smit.bin")));
			Assert.Equal(("smit.bin", 300, 300, 3), (info.FName, info.NumberOfBytes, info.FileSize, info.CurrentBlock));
		}

		[Fact]
		public void ModemConnectsOnlyAfterDialAndHoldsCarrierUntilHangup()
		{
			Assert.Equal(CommStatus.NoError, _Port.OpenComPort(Com, 4096, 4096));
			Assert.Equal(CommStatus.NoError, _Port.ModemInit("ATZ"));
			// The string stays the driver's: reading it twice gives it twice.
			Assert.Equal("ATZ", _Port.ModemGetString(ModemStringCode.ModemInit));
			Assert.Equal("ATZ", _Port.ModemGetString(ModemStringCode.ModemInit));

			Assert.Equal(CommStatus.NoDialTone, _Port.ModemConnect());
			Assert.Equal(CommStatus.NoError, _Port.ModemDial(ModemDialMode.Tone, "5551234"));
			Assert.Equal(CommStatus.NoError, _Port.ModemConnect());
			Assert.True(_Port.IsCarrierDetect());
			Assert.Equal(CommStatus.NoError, _Port.ModemHangup());
			Assert.False(_Port.IsCarrierDetect());
		}

		[Fact]
		public void Crc16AndCrc32GiveTheirCheckValues()
		{
			byte[] check = Encoding.ASCII.GetBytes("123456789");

			Assert.Equal((ushort)0x31C3, _Port.Crc16(check.Length, check));
			Assert.Equal(0xCBF43926u, _Port.Crc32(check.Length, check));
		}
	}
}
