using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using GaldaTor;
using Xunit;

namespace Talbezo.Tests
{
	/// <summary>
	/// GaldaTor's classes that hold no WPF type: the client's command and the site's settings.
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
