/*
 * Serves one port, the first argument or else 4368, over UDP and TCP, and prints each attendance
 * log of every TCP push as one line; Enter stops TCP, then UDP.
 */
using System;

namespace ZKServer
{
	public class Program
	{
		public static void Main(string[] args)
		{
			// A non-numeric argument makes int.Parse throw before either server starts.
			int port = args.Length > 0 ? int.Parse(args[0]) : 4368;
			UDPServer udpServer = new UDPServer();
			udpServer.StartServer(port);
			TCPServer tcpServer = new TCPServer(port);
			tcpServer.MessageReceived += new TCPServer.MessageEventHandler(OnMessageReceived);
			tcpServer.Start(0);

			Console.WriteLine("Listening on port " + port + " (UDP and TCP), press Enter to stop");
			Console.ReadLine();
			tcpServer.Stop();
			udpServer.StopServer();
		}

		static void OnMessageReceived(object sender, MessageEventArgs e)
		{
			// A push without logs, such as one with return value 5, prints nothing.
			if(e.record.attlog == null)
				return;
			foreach(_AttLog_ log in e.record.attlog)
				Console.WriteLine("{0} device {1} PIN {2} PIN2 {3} time {4:yyyy-MM-dd HH:mm:ss} status {5} verified {6} workcode {7}",
					e.record.client, e.record.deviceid, log.PIN, log.PIN2, log.time, log.status, log.verified, log.workcode);
		}
	}
}
