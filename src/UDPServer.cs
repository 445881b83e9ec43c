/*
 * Answers discovery probes over UDP. A background thread receives datagrams on the given port, and
 * each one whose ASCII text is exactly REQ gets a three-byte AWS reply. The reply goes to the
 * sender's address at its port plus one. StopServer acts only after a successful StartServer.
 */
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Text;
using Utils;

namespace ZKServer
{
	public class UDPServer
	{
		UdpClient Server;
		IPEndPoint ip;
		Thread RecvThread;
		bool IsSocketOK = false;

		public UDPServer()
		{
		
		}

		public bool StartServer(int port)
		{
			try
			{
				ip = new IPEndPoint(IPAddress.Any , port );
				Server = new UdpClient(port);
                
				RecvThread = new Thread(new ThreadStart(Receive));
				RecvThread.Start();
			}
			catch(SocketException e)
			{
				IsSocketOK = false;
				LogUtils.log("err.log", e.Message);
				return false;
			}
			IsSocketOK = true;
			return true;
		}

		public void StopServer()
		{
			if(IsSocketOK)
			{
				RecvThread.Abort();
				Server.Close();
			}
		}

		private void Receive()
		{
			while(true)
			{
				byte [] recv_data = Server.Receive(ref ip);
				ASCIIEncoding ace = new ASCIIEncoding();
				string message = ace.GetString(recv_data);
				if(message == "REQ")
				{
					ip.Port+=1;
					message = "AWS";
					// REQ is three bytes long, so the received buffer is reused to hold the reply.
					ace.GetBytes(message,0,3,recv_data,0);
					Server.Send(recv_data,3 , ip);
					ip.Port -=1;
				}
			}

		}

	}
}
