using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The servers share err.log and Console: no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZKServer.Tests
{
	// Plays the terminal: writes pushes as AttLog.Parse reads them (little-endian) and sends them over plain sockets.
	static class Terminal
	{
		// header: int32 session, int16 return value, byte device id 9, int32 length, byte type; then the records
		public static byte[] Build(short returnValue, byte type, int length, Action<BinaryWriter> records)
		{
			MemoryStream m = new MemoryStream();
			BinaryWriter w = new BinaryWriter(m);
			w.Write(0);
			w.Write(returnValue);
			w.Write((byte)9);
			w.Write(length);
			w.Write(type);
			records(w);
			return m.ToArray();
		}

		public static int EncodeTime(DateTime t)
		{
			return (((((t.Year - 2000) * 12 + t.Month - 1) * 31 + t.Day - 1) * 24 + t.Hour) * 60 + t.Minute) * 60 + t.Second;
		}

		// layout 2, 40 bytes: int16 PIN, 24-byte PIN2, verified, int32 time, status, int32 workcode, 4 reserved
		public static void Layout2(BinaryWriter w, short pin, string pin2, byte verified, DateTime time, byte status, int workcode)
		{
			w.Write(pin);
			w.Write(Encoding.ASCII.GetBytes(pin2.PadRight(24, '\0')));
			w.Write(verified);
			w.Write(EncodeTime(time));
			w.Write(status);
			w.Write(workcode);
			w.Write(0);
		}

		public static string Fields(_AttLog_ log)
		{
			return string.Join(" ", log.PIN, log.PIN2, log.time.ToString("yyyy-MM-dd HH:mm:ss"), log.status, log.verified, log.workcode);
		}

		// sends one push to 127.0.0.1 in three parts, as TCP may deliver it, and returns the acknowledgement
		public static byte[] Push(int port, byte[] push)
		{
			using(Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
			{
				s.ReceiveTimeout = 5000;
				s.Connect(IPAddress.Loopback, port);
				s.Send(push, 0, 3, SocketFlags.None);
				Thread.Sleep(100);
				s.Send(push, 3, 37, SocketFlags.None);
				Thread.Sleep(100);
				s.Send(push, 40, push.Length - 40, SocketFlags.None);
				byte[] ack = new byte[8];
				for(int n = 0; n < 8; )
					n += s.Receive(ack, n, 8 - n, SocketFlags.None);
				// then the server closes the connection
				Assert.Equal(0, s.Receive(new byte[1]));
				return ack;
			}
		}

		public static bool WaitFor(Func<bool> condition)
		{
			for(int i = 0; i < 250 && !condition(); i++)
				Thread.Sleep(20);
			return condition();
		}
	}

	public class TCPServerTests
	{
		[Fact]
		public void PushIsAcknowledgedParsedAndRaised()
		{
			TCPServer server = new TCPServer(14301);
			MessageEventArgs received = null;
			server.MessageReceived += (sender, e) =>
			{
				if(e.record.attlog == null)
					throw new InvalidOperationException("no logs");
				received = e;
			};
			Assert.True(server.Start(0));
			try
			{
				// a handler that throws leaves the server accepting
				Terminal.Push(14301, Terminal.Build(5, 2, 41, w => w.Write(new byte[40])));
				// the second PIN2 fills all 24 bytes: the verified byte after it must not join it
				byte[] ack = Terminal.Push(14301, Terminal.Build(7, 2, 81, w =>
				{
					Terminal.Layout2(w, 1234, "A17", 1, new DateTime(2026, 12, 31, 23, 59, 58), 2, 300);
					Terminal.Layout2(w, -2, "ABCDEFGHIJKLMNOPQRSTUVWX", 15, new DateTime(2025, 3, 1, 7, 5, 0), 5, -1);
				}));
				Assert.Equal(new byte[] { 4, 0, 0, 0, 4, 0, 0, 0 }, ack);
				Assert.True(Terminal.WaitFor(() => received != null));
				Assert.Equal("127.0.0.1", received.record.client);
				Assert.Equal(9, received.record.deviceid);
				Assert.Equal(2, received.record.attlog.Length);
				Assert.Equal("1234 A17 2026-12-31 23:59:58 2 1 300", Terminal.Fields(received.record.attlog[0]));
				Assert.Equal("-2 ABCDEFGHIJKLMNOPQRSTUVWX 2025-03-01 07:05:00 5 15 -1", Terminal.Fields(received.record.attlog[1]));
			}
			finally
			{
				server.Stop();
			}
		}
	}

	public class AttLogTests
	{
		[Fact]
		public void ParsesLayouts1And0()
		{
			int time = Terminal.EncodeTime(new DateTime(2026, 12, 13, 8, 30, 15));
			// layout 1, 16 bytes: int16 PIN, 2 unused, int32 time, status, verified, 2 unused, int32 workcode
			_AttLog_ log = Assert.Single(AttLog.Parse(Terminal.Build(7, 1, 17, w =>
			{
				w.Write((short)77);
				w.Write((short)0);
				w.Write(time);
				w.Write((byte)3);
				w.Write((byte)4);
				w.Write((short)0);
				w.Write(5000);
			})).attlog);
			Assert.Equal("77  2026-12-13 08:30:15 3 4 5000", Terminal.Fields(log));

			// layout 0, 8 bytes: int16 PIN, status in bits 5-7 and verified in bits 3-4 of one byte, 1 unused, int32 time
			log = Assert.Single(AttLog.Parse(Terminal.Build(7, 0, 9, w =>
			{
				w.Write((short)88);
				w.Write((byte)((5 << 5) | (2 << 3) | 7));
				w.Write((byte)0);
				w.Write(time);
			})).attlog);
			Assert.Equal("88  2026-12-13 08:30:15 5 2 0", Terminal.Fields(log));
		}

		[Fact]
		public void ReturnValueOtherThan7LeavesNoLogs()
		{
			Assert.Null(AttLog.Parse(Terminal.Build(5, 1, 17, w => w.Write(new byte[16]))).attlog);
		}

		[Fact]
		public void UnreadableBufferIsLoggedNotThrown()
		{
			int before = File.Exists("err.log") ? File.ReadAllLines("err.log").Length : 0;
			Assert.Null(AttLog.Parse(Terminal.Build(7, 2, 1, w => { })).attlog);
			Assert.True(File.ReadAllLines("err.log").Length > before);
		}
	}

	public class UDPServerTests
	{
		[Fact]
		public void AnswersREQWithAWSOnPortPlusOne()
		{
			UDPServer server = new UDPServer();
			Assert.True(server.StartServer(14302));
			try
			{
				using(UdpClient terminal = new UdpClient(new IPEndPoint(IPAddress.Loopback, 14303)))
				using(UdpClient answers = new UdpClient(new IPEndPoint(IPAddress.Loopback, 14304)))
				{
					answers.Client.ReceiveTimeout = 2000;
					IPEndPoint from = null;
					terminal.Send(Encoding.ASCII.GetBytes("REQ"), 3, "127.0.0.1", 14302);
					Assert.Equal("AWS", Encoding.ASCII.GetString(answers.Receive(ref from)));

					terminal.Send(Encoding.ASCII.GetBytes("HEY"), 3, "127.0.0.1", 14302);
					Assert.Throws<SocketException>(() => answers.Receive(ref from));
				}
			}
			finally
			{
				server.StopServer();
			}
		}
	}

	public class ProgramTests
	{
		[Fact]
		public void MainPrintsEachLogAndReturnsOnEnter()
		{
			StringWriter output = new StringWriter();
			using(AnonymousPipeServerStream enter = new AnonymousPipeServerStream(PipeDirection.Out))
			{
				Console.SetOut(output);
				Console.SetIn(new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, enter.ClientSafePipeHandle)));
				Thread main = new Thread(() => Program.Main(new string[] { "14305" }));
				main.Start();
				Assert.True(Terminal.WaitFor(() => output.ToString().Contains("Listening on port 14305")));

				// a push with no logs prints nothing and leaves the server listening
				Terminal.Push(14305, Terminal.Build(5, 2, 41, w => w.Write(new byte[40])));
				Terminal.Push(14305, Terminal.Build(7, 2, 41, w => Terminal.Layout2(w, 12, "X9", 1, new DateTime(2026, 12, 1, 6, 7, 8), 0, 6)));
				string line = "127.0.0.1 device 9 PIN 12 PIN2 X9 time 2026-12-01 06:07:08 status 0 verified 1 workcode 6";
				Assert.True(Terminal.WaitFor(() => output.ToString().Contains(line)));
				Assert.Equal(2, output.ToString().Split('\n').Length - 1);

				enter.WriteByte((byte)'\n');
				enter.Flush();
				Assert.True(main.Join(5000));
			}
		}
	}
}
