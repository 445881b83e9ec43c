/*
 * Accepts TCP connections, on port 4368 by default, one at a time on a background thread. For each
 * connection it reads one framed packet, sends a short reply and parses the packet with
 * AttLog.Parse. It then stamps the record with the client's IP and raises MessageReceived before
 * closing the connection. Start creates the socket and thread that Stop later uses.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Utils;
using ZKServer;

namespace ZKServer
{
	public class TCPServer
	{
		IPEndPoint ipe;
		Socket serverSocket;
		Thread _listeningthread;

		public delegate void MessageEventHandler(object sender, MessageEventArgs e);

		public event  MessageEventHandler MessageReceived ;

		public void OnMessageReceived(Object sender, MessageEventArgs e)
		{
			if (MessageReceived != null)
				MessageReceived(sender, e);
		}

		public TCPServer()
		{
			ipe = new IPEndPoint(IPAddress.Any,4368);
		}
		public TCPServer(int port)
		{
			ipe = new IPEndPoint(IPAddress.Any,port);
		}

		private void  Listening()
		{
			try
			{
				while(true)
				{
					Socket client = serverSocket.Accept();
					try
					{
						byte [] data = Recv(client);
						if(data != null)
						{
							_Record_ record = AttLog.Parse(data);
							record.client = ((IPEndPoint)client.RemoteEndPoint).Address.ToString();
							// Handlers run on the listening thread, so the next connection is not
							// accepted until they return. An exception from a handler is logged
							// the same way as a read error.
							OnMessageReceived(this,new MessageEventArgs(record));
						}
					}
					catch(Exception e)
					{
						LogUtils.log("err.log",e.Message);
					}
					finally
					{
						client.Close();
					}
				}
			}
			catch(Exception e)
			{
				// Any failure outside a single connection, such as Accept throwing, ends the loop
				// and the thread.
				LogUtils.log("err.log",e.Message);
			}
		}

		public void  Stop()
		{
			// Needs a prior successful Start, and ends the listening thread before closing the
			// socket.
			_listeningthread.Abort();
			_listeningthread.Join();
			serverSocket.Close();
			serverSocket = null;
		}
	    
		public bool  Start(int clientNum)
		{	
			serverSocket = new Socket(ipe.AddressFamily,SocketType.Stream,ProtocolType.Tcp);
			if(serverSocket == null)
				return false; 
			serverSocket.Bind(ipe);
			// A backlog of 0 falls back to 20.
			if(clientNum == 0)
				serverSocket.Listen(20); 
			else
				serverSocket.Listen(clientNum); 
			try
			{
				_listeningthread = new Thread(new ThreadStart(Listening));
				_listeningthread.Start();
			}
			catch(Exception e)
			{
				LogUtils.log("err.log",e.Message);
				return false;
			}

			return true;
		}

		public byte[] Recv(Socket client)
		{
			byte[] buffer;
			try
			{
				int totalLength = 0;
				int length = 0;
                
				byte[] data = new byte[8900];
				length = Recv(client, data, 0, 4);
				totalLength += length;
				length = Recv(client, data, 4, 2);
				totalLength += length;

				length = Recv(client, data, 6, 5);
				totalLength += length;
				// the length at byte 7 counts the type byte and the records after it
				length = Recv(client, data, 11, Math.Min(BitConverter.ToInt32(data, 7), 8193));
				totalLength += length;
				// If the client closes early, totalLength is short and only the bytes actually
				// read are copied.
				buffer = new byte[totalLength];
				Array.Copy(data,0,buffer,0,totalLength);

				// The reply is a 4-byte code whose first byte is 4, sent twice after every packet
				// that is read without error.
				byte[] ret_code = new byte[4];
				ret_code[0] = 4;
				LogUtils.log("ret.log","send ret");
				client.Send(ret_code);
				client.Send(ret_code);
			}
			catch(Exception e)
			{
				LogUtils.log("err.log",e.Message);
				return null;
			}

			return buffer;
		}

		// Receive may return fewer bytes than asked: read until size bytes are in or the client closes
		int Recv(Socket client, byte[] data, int offset, int size)
		{
			int total = 0;
			int length;
			while(total < size && (length = client.Receive(data, offset + total, size - total, SocketFlags.None)) > 0)
				total += length;
			return total;
		}
	}
}
