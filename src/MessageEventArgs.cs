using System;
using Utils;

namespace ZKServer
{
	public class MessageEventArgs : EventArgs
	{
		public _Recorod_ record;
		public MessageEventArgs(_Recorod_ record)
		{
			this.record= record;
		}
	}
}
