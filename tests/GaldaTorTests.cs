using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GaldaTor;
using QUATENOR.Commdrv;
using Xunit;
using YModem;

namespace Talbezo.Tests
{
	/// <summary>
	/// GaldaTor's classes that hold no WPF type: the client's command, the site's settings and the target links.
	/// </summary>
	public class GaldaTorTests : IDisposable
	{
		// On Linux ClientSettings' fixed path is a plain file name in the working folder.
		const string SettingsFile = @"C:\TALBEZO\SystemManager\www\app\config\TalbezoSettings.xml";

		public GaldaTorTests()
		{
			// tests/bin/<Configuration>/<framework>/ -> the solution folder
			DirectoryInfo output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/', '\\'));
			File.Copy(Path.Combine(output.Parent.Parent.Parent.Parent.FullName, "004_GaldaTor", "TalbezoSettings.xml"), SettingsFile, true);
		}

		public void Dispose()
		{
			File.Delete(SettingsFile);
		}

		[Fact]
		public void WespCommandSplitsTypeNameReplyTypeAndArguments()
		{
			WespCommand command = new WespCommand("WESP UPLOAD REPLY SmitX.smi.gz 7 2");

			Assert.Equal("WESP", command.CommandType());
			Assert.Equal("UPLOAD", command.Name());
			Assert.Equal("REPLY", command.ReportType());
			Assert.Equal("SmitX.smi.gz", command.Argument(0));
			Assert.Equal("7", command.Argument(1));
			Assert.Equal("2", command.Argument(2));
			Assert.Equal("", command.Argument(3));
		}

		[Fact]
		public void ClientSettingsReadTheShippedSample()
		{
			ClientSettings settings = new ClientSettings();
			string connectionType, ipAddress, phone, code, tempPath;
			int port, galdaTorPort, delay;
			bool autoAttendant;

			settings.GetConnectionTypeFromClient(out connectionType);
			settings.GetNspPortSettingsFromClient(out ipAddress, out port);
			settings.GetModemSettingsFromClient(out phone, out code, out delay, out autoAttendant);
			settings.GetGaldaTorPortSettings(out galdaTorPort);
			settings.GetTempFilePathFromClient(out tempPath);

			Assert.Equal("Network", connectionType);
			Assert.Equal(("127.0.0.1", 5002), (ipAddress, port));
			Assert.Equal(("5550100", "1234", 2, false), (phone, code, delay, autoAttendant));
			Assert.Equal(5001, galdaTorPort);
			Assert.Equal(@"C:\TALBEZO\GaldaTor\Temp\", tempPath);
			Assert.Equal(10080u, settings.GetMaxLogAge());
		}

		[Fact]
		public void ClientSettingsThrowOnABadNumber()
		{
			File.WriteAllText(SettingsFile, File.ReadAllText(SettingsFile).Replace("<GALDATOR_PORT>5001<", "<GALDATOR_PORT>port<"));
			int port;

			Assert.Throws<FormatException>(() => new ClientSettings().GetGaldaTorPortSettings(out port));
		}

		[Fact]
		public void EventQueueReleasesASerialTargetWhenItsScanFails()
		{
			// No server to fire the boot prompt's trigger at, so the scan throws.
			EventQueue queue = new EventQueue(null) { IsSerialPort = TargetType.SERIAL };
			queue.Initialize();
			Thread target = new Thread(() => queue.Put(Source.TARGET, "ESI-600 Boot Loader")) { IsBackground = true };
			target.Start();

			Assert.True(target.Join(5000));
		}

		[Fact]
		public void ModemHangsUpWhenItsWorkerClosesThePort()
		{
			// ShutDown's kill path on the worker, on a connected line (COM4: no other test class opens it).
			ModemPort modem = new ModemPort("", null, 4, 9600, "5550100");
			modem._Port = new CdrvLibNet();
			try
			{
				modem._Port.OpenComPort(4, 1024, 1024);
				modem._Port.ModemDial(CdrvLibNet.ModemDialMode.Tone, "5550100");
				Assert.Equal(CdrvLibNet.CommStatus.NoError, modem._Port.ModemConnect());
				modem._KillThread = true;
				modem.ThreadProc();
				Assert.False(modem._Port.IsCarrierDetect());
			}
			finally
			{
				modem._Port.CloseComPort();
			}
		}

		[Fact]
		public void EthernetPortDeStuffsAPairSplitAcrossTwoReads()
		{
			EthernetPort port = new EthernetPort(null, "127.0.0.1", 0);
			byte[] first, second;

			port.DeStuffData(new byte[] { 0x41, 0xFF }, out first, 2);
			port.DeStuffData(new byte[] { 0xFF, 0x42 }, out second, 2);

			Assert.Equal(new byte[] { 0x41, 0xFF, 0x42 }, first.Concat(second));
		}

		[Fact]
		public void EthernetPortFreesItsArbiterWhenAHandlerThrows()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			try
			{
				// No parent takes the data, so the handler throws.
				EthernetPort port = new EthernetPort(null, "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
				port.Initialize();
				using TcpClient target = listener.AcceptTcpClient();
				target.GetStream().Write(Encoding.ASCII.GetBytes("login: "));
				for (int i = 0; i < 50 && port.BytesToRead == 0; i++) Thread.Sleep(100);
				Thread.Sleep(300);

				Thread setter = new Thread(() => port.SetArbiter(EthernetPort.ArbiterMode.DIRECT)) { IsBackground = true };
				setter.Start();
				Assert.True(setter.Join(5000));
			}
			finally
			{
				listener.Stop();
			}
		}

		[Fact]
		public void YModemSendEndsWhenTheReceiverFallsSilentAfterEndOfFile()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			string file = Path.Combine(Path.GetTempPath(), "galdator-ymodem.bin");
			byte[] content = new byte[1500];
			new Random(5).NextBytes(content);
			File.WriteAllBytes(file, content);
			try
			{
				YModem.YModem ymodem = new YModem.YModem(YModem.YModem.Variants.XModem1K, YModem.YModem.PortType.Ethernet, 0, 0x04, "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
				ymodem.Initialize();
				using TcpClient client = listener.AcceptTcpClient();
				NetworkStream target = client.GetStream();
				target.ReadTimeout = 10000;
				ymodem.SendInactivityTimeoutMillisec = 1000;

				ymodem.SendFile(file);
				AlvoFenTests.ReceiveUntilEndOfFile(target, "galdator-ymodem.bin", content);
				AlvoFenTests.AssertSendEnds(ymodem);
			}
			finally
			{
				listener.Stop();
				File.Delete(file);
			}
		}
	}
}
