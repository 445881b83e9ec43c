/*
 * Turns a binary attendance packet into a _Record_ of _AttLog_ entries. Parse reads a 12-byte
 * header and checks the return value. It then picks one of three fixed record layouts by the type
 * byte and reads each record's fields at fixed offsets, passing packed time values to
 * OldDecodeTime. Any exception is caught inside Parse, which then sets attlog to null and appends
 * the message to err.log.
 */
using System;

namespace ZKServer
{
	public struct _AttLog_
	{
		public int PIN;
		public string PIN2;
		public DateTime time;
		public int status;
		public int verified;
		public byte reserved_1;
		public byte reserved_2;
		public int workcode;
	}

	public struct _Record_
	{
		public _AttLog_[] attlog;
		public int deviceid;
		public string client;
	}

	public class AttLog
	{
		public AttLog()
		{
		}

		/// <summary>
		/// Reads the value as seconds since 2000 in a calendar where every month has 31 days and
		/// every year has 12 such months; for example, 0 gives 2000-01-01 00:00:00. A day past the
		/// real end of a month, such as February 30, makes the DateTime constructor throw.
		/// </summary>
		public static DateTime OldDecodeTime(int time_second)
		{			
			DateTime dt;
			int second,minute,hour,day,month,year;
			second = time_second % 60;
			time_second /= 60;
			minute = time_second % 60;
			time_second /= 60;
			hour  = time_second % 24;
			time_second /= 24;
			day = (time_second % 31)+1;
			// The +1 makes the month 1-based. After 11 elapsed months the value is 12, which % 12
			// turns into 0, and the check below turns that into December of the correct year, 2000
			// rather than 2001.
			time_second = time_second/31 +1 ;
			month = time_second % 12;
			time_second /= 12;
			year = time_second +2000;
			if (month == 0) 
			{
				month = 12;
				year--;
			}
			dt = new DateTime(year,month,day,hour,minute,second,0); 
			return dt;
		}

		public static _Record_ Parse(byte[] buf)
		{
			_Record_ liCmd= new _Record_();
			try
			{
				// Header layout: session at 0, return value at 4, device id in byte 6, length at
				// 7, record type in byte 11, and records from byte 12 on. Any return value other
				// than 7 leaves attlog null.
				int session= BitConverter.ToInt32(buf,0);
				short return_value= BitConverter.ToInt16(buf,4);
				liCmd.deviceid = BitConverter.ToChar(buf,6) &0xff;
				int length= BitConverter.ToInt32(buf,7);
				char type= BitConverter.ToChar(buf,11);
				if(return_value != 7) return liCmd;
				int count; 
				int timetmp;
				// A type other than 0, 1 or 2 matches no case and leaves attlog null.
				switch (type&0xff)
				{
					case 2: 
						// sizeof( structure) == 40
						count = Math.Min((length-1)/40, (buf.Length-12)/40);

						liCmd.attlog=new _AttLog_[count]; 
						for(int i=0;i<count;i++)
						{
							liCmd.attlog[i].PIN = BitConverter.ToInt16(buf,12+i*40);

							liCmd.attlog[i].PIN2 = Utils.StrUtils.extractPIN2(buf,12+i*40+2,24);

							liCmd.attlog[i].verified = buf[12+40*i+26] &0xff;
							timetmp = BitConverter.ToInt32(buf, 12 + i * 40 + 27);
							liCmd.attlog[i].time = OldDecodeTime(timetmp);
							liCmd.attlog[i].status = buf[12+40*i+31] &0xff;

							liCmd.attlog[i].workcode = BitConverter.ToInt32(buf,12+40*i+32);	
                        }
						break;
					case 1:
						// sizeof( structure) == 16
						count = Math.Min((length-1)/16, (buf.Length-12)/16);

						liCmd.attlog=new _AttLog_[count]; 
						for(int i=0;i<count;i++)
						{
							liCmd.attlog[i].PIN = BitConverter.ToInt16(buf,12+i*16);
							timetmp = BitConverter.ToInt32(buf,12+i*16+4);
							liCmd.attlog[i].time = OldDecodeTime(timetmp);

							liCmd.attlog[i].status = buf[12+16*i+8] &0xff;
							liCmd.attlog[i].verified = buf[12+16*i+9] &0xff;

							liCmd.attlog[i].workcode = BitConverter.ToInt32(buf, 12 + 16 * i + 12);
						}
						break;

					case 0:
						// sizeof( structure) == 8
						count = Math.Min((length-1)/8, (buf.Length-12)/8);
						liCmd.attlog=new _AttLog_[count]; 
						for(int i=0;i<count;i++)
						{
							liCmd.attlog[i].PIN = BitConverter.ToInt16(buf, 12 + i * 8);
							// Status sits in bits 5-7 and verified in bits 3-4 of this byte; for
							// example, 0xA8 gives status 5 and verified 1.
							byte tmp = buf[12 + i * 8 + 2];
							liCmd.attlog[i].status =  (tmp>>5) & 0x07;			//逻辑运算
							liCmd.attlog[i].verified = (tmp>>3) & 0x03;		//逻辑运算
							timetmp = BitConverter.ToInt32(buf, 12 + i * 8 + 4);							
							if(timetmp < 0) timetmp += 147527411;
							liCmd.attlog[i].time = OldDecodeTime(timetmp);					
						}
						break;
				}
			}
			catch(Exception e)
			{
				liCmd.attlog = null;
				System.IO.StreamWriter sw;
				sw = new System.IO.StreamWriter("err.log",true,System.Text.Encoding.Default);
				sw.Write("error ="+e.Message+"\r\n");
				sw.Close();
			}
			return liCmd;
		}
	}
}
