/*
 * Carries one parsed _Record_ to the MessageReceived handlers of TCPServer.
 */
using System;
using Utils;

namespace ZKServer
{
	public class MessageEventArgs : EventArgs
	{
		public _Record_ record;
		public MessageEventArgs(_Record_ record)
		{
			this.record= record;
		}
	}
}
