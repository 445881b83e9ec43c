/*
 * Appends timestamped lines to a file and reads fixed-size, NUL-padded ASCII fields.
 */
using System;
using System.Text;

namespace Utils
{
	public class LogUtils
	{
		public static void log(string file, string message)
		{
			System.IO.StreamWriter sw;
			sw = new System.IO.StreamWriter(file, true, Encoding.Default);
			sw.Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + "\r\n");
			sw.Close();
		}
	}

	public class StrUtils
	{
		public static string extractPIN2(byte[] buf, int offset, int length)
		{
			// A 24-byte field "A17" padded with zeros ends at offset+3; with no zero it ends at
			// offset+length, so the next byte is never read.
			int end = Array.IndexOf(buf, (byte)0, offset, length);
			if(end < 0)
				end = offset + length;
			return Encoding.ASCII.GetString(buf, offset, end - offset);
		}
	}
}
