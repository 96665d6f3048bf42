using System;
using System.IO;
using System.Text;
using QUATENOR.Commdrv;

namespace CommdrvExample
{
	/// <summary>
	/// Opens COM1 at 9600 8N1, sends a line and reads it back, takes its CRC-16, sends a file and receives it
	/// into a folder, and closes the port. Without a device, run it on the stand-in driver in stubs/cdrv, whose
	/// ports have a loopback plug.
	/// </summary>
	class Program
	{
		static int Main()
		{
			CdrvLibNet Port = new CdrvLibNet();
			CdrvLibNet.CommStatus Status;

			if ((Status = Port.OpenComPort(1, 4096, 4096)) != CdrvLibNet.CommStatus.NoError ||
				(Status = Port.SetPortCharacteristics(9600, CdrvLibNet.Parity.None, CdrvLibNet.Length.Eight,
					CdrvLibNet.Stopbit.One, CdrvLibNet.FlowControl.None)) != CdrvLibNet.CommStatus.NoError)
			{
				Console.WriteLine("COM1: {0}", Status);
				return 1;
			}

			string Line = "Hello, COM1\r\n";
			Port.PutString(Line);
			string Back = Port.GetString();
			byte[] Bytes = Encoding.ASCII.GetBytes(Back);
			Console.WriteLine("Sent:      {0}", Line.TrimEnd());
			Console.WriteLine("Read back: {0}", Back.TrimEnd());
			Console.WriteLine("CRC-16:    0x{0:X4}", Port.Crc16(Bytes.Length, Bytes));

			string Folder = Directory.CreateTempSubdirectory("commdrv").FullName;
			string File1 = Path.Combine(Folder, "hello.txt");
			string Received = Directory.CreateDirectory(Path.Combine(Folder, "received")).FullName;
			File.WriteAllText(File1, "A file sent over COM1 by YModem.");
			Console.WriteLine("Send {0}: {1}", File1, Port.SendFiles(CdrvLibNet.FileXferProt.Ymodem, File1, false));
			Console.WriteLine("Receive into {0}: {1}", Received, Port.ReceiveFiles(CdrvLibNet.FileXferProt.Ymodem, Received, false));
			Console.WriteLine("Received:  {0}", File.ReadAllText(Path.Combine(Received, "hello.txt")));
			Directory.Delete(Folder, true);

			Console.WriteLine("Close: {0}", Port.CloseComPort());
			return 0;
		}
	}
}
