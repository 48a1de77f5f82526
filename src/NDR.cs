/*
 * Drives a note dispenser whose own packet format is carried inside the board's frame. Each
 * command method builds an inner packet: 0x09, a data length, 0x01, 0x00, a command code, the
 * data, then a checksum from ioBoard.GetCheckSum. It passes the packet to SendData, which wraps it
 * after F5 and the device ID, adds the time stamp, outer checksum and 0xFA tail, and writes the
 * frame under a lock on IO.Port. Parse cuts the inner packet back out of a reply, verifies its
 * checksum and maps ACK, NAK and data replies into a JsonReply. Parse also sets SerialNumber,
 * which GetSerialNumber polls, and Enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace io.api
{
	public class NDR : NoteOut
	{
		public NDR()
		{
			ID = DeviceID.NDR;
			Part = PartType.NDR;
		}

		/// <summary>
		/// The inner packet is copied from index 2, so it must end before IndexDataTail - 5, or the
		/// time stamp overwrites its tail. Returns the logged hex dump, or the exception message on
		/// failure.
		/// </summary>
		private string SendData(byte[] ictData)
		{
			

			try
			{
				byte[] buffer = new byte[IO.DataLength];
				buffer[0] = 0xF5;
				buffer[1] = (Byte)ID;
				
				Array.Copy(ictData, 0, buffer, 2, ictData.Length);
				Device.SetTimeStamp(ref buffer, IO.IndexDataTail - 5);

				buffer[IO.IndexDataTail - 1] = ioBoard.GetCheckSum(buffer);
				buffer[IO.IndexDataTail] = 0xFA;

				lock (IO.Port) IO.Port.Write(buffer, 0, buffer.Length);
				string dataOutput = BitConverter.ToString(buffer);
				Log.Write(dataOutput);
				return dataOutput;
			}
			catch (Exception ex)
			{
				CatchException(ex, MethodBase.GetCurrentMethod(), ictData);
				return ex.Message;
			}
		}
		public string Reset()
		{
			try
			{
				byte[] ictData = new byte[6];
				ictData[0] = 0x09;
				ictData[1] = 0x00;
				ictData[2] = 0x01;
				ictData[3] = 0x00;
				ictData[4] = (byte)Cmd.Reset;

				// GetCheckSum runs over the whole packet while its last byte is still zero from
				// allocation, and the result is then stored in that byte; every command method
				// follows this order.
				ictData[5] = ioBoard.GetCheckSum(ictData);
				return SendData(ictData);
			}
			catch (Exception ex)
			{
				CatchException(ex, MethodBase.GetCurrentMethod());
				return ex.Message;
			}
		}

		public string PollStatus()
		{
			try
			{
				byte[] ictData = new byte[6];
				ictData[0] = 0x09;
				ictData[1] = 0x00;
				ictData[2] = 0x01;
				ictData[3] = 0x00;
				ictData[4] = 0x19;

				ictData[5] = ioBoard.GetCheckSum(ictData);
				return SendData(ictData);
			}
			catch (Exception ex)
			{
				CatchException(ex, MethodBase.GetCurrentMethod());
				return ex.Message;
			}
		}

		public string CheckCashBox()
		{
			try
			{
				byte[] ictData = new byte[6];
				ictData[0] = 0x09;
				ictData[1] = 0x00;
				ictData[2] = 0x01;
				ictData[3] = 0x00;
				ictData[4] = 49;

				ictData[5] = ioBoard.GetCheckSum(ictData);
				return SendData(ictData);
			}
			catch (Exception ex)
			{
				CatchException(ex, MethodBase.GetCurrentMethod());
				return ex.Message;
			}
		}

		/// <summary>
		/// Dispenses from both cassettes in one packet: length byte 2, then the upper and lower
		/// counts. Each count is cast to a byte, so only its low eight bits are sent; 300 (0x12C)
		/// goes out as 0x2C.
		/// </summary>
		public string BillDispense(UInt16 upper, UInt16 lower)
		{
			try
			{
				byte[] ictData = new byte[8];
				ictData[0] = 0x09;
				ictData[1] = 0x02;
				ictData[2] = 0x01;
				ictData[3] = 0x00;
				ictData[4] = (byte)Cmd.BillDispense;
				ictData[5] = (byte)upper;
				ictData[6] = (byte)lower;

				ictData[7] = ioBoard.GetCheckSum(ictData);
				return SendData(ictData);
			}
			catch (Exception ex)
			{
				CatchException(ex, MethodBase.GetCurrentMethod(), upper, lower);
				return ex.Message;
			}
		}

		/// <summary>
		/// Same packet as BillDispense, with the BillDispenseTest code in byte 4.
		/// </summary>
		public string BillDispenseTest(UInt16 upper, UInt16 lower)
		{
			try
			{
				byte[] ictData = new byte[8];
				ictData[0] = 0x09;
				ictData[1] = 0x02;
				ictData[2] = 0x01;
				ictData[3] = 0x00;
				ictData[4] = (byte)Cmd.BillDispenseTest;
				ictData[5] = (byte)upper;
				ictData[6] = (byte)lower;

				ictData[7] = ioBoard.GetCheckSum(ictData);
				return SendData(ictData);
			}
			catch (Exception ex)
			{
				CatchException(ex, MethodBase.GetCurrentMethod(), upper, lower);
				return ex.Message;
			}
		}

		public string GetDispenseNumber()
		{
			try
			{
				byte[] ictData = new byte[6];
				ictData[0] = 0x09;
				ictData[1] = 0x00;
				ictData[2] = 0x01;
				ictData[3] = 0x00;
				ictData[4] = 52;

				ictData[5] = ioBoard.GetCheckSum(ictData);
				return SendData(ictData);
			}
			catch (Exception ex)
			{
				CatchException(ex, MethodBase.GetCurrentMethod());
				return ex.Message;
			}
		}

		public string DispenseMonitorStatus()
		{
			try
			{
				byte[] ictData = new byte[6];
				ictData[0] = 0x09;
				ictData[1] = 0x00;
				ictData[2] = 0x01;
				ictData[3] = 0x00;
				ictData[4] = 53;

				ictData[5] = ioBoard.GetCheckSum(ictData);
				return SendData(ictData);
			}
			catch (Exception ex)
			{
				CatchException(ex, MethodBase.GetCurrentMethod());
				return ex.Message;
			}
		}

		/// <summary>
		/// Single-cassette dispense: length byte 1 and one count byte, with the same eight-bit
		/// limit as BillDispense.
		/// </summary>
		public string BillDispenseFromUp(UInt16 value)
		{
			try
			{
				byte[] ictData = new byte[7];
				ictData[0] = 0x09;
				ictData[1] = 0x01;
				ictData[2] = 0x01;
				ictData[3] = 0x00;
				ictData[4] = (byte)Cmd.BillDispenseUp;
				ictData[5] = (byte)value;

				ictData[6] = ioBoard.GetCheckSum(ictData);
				return SendData(ictData);
			}
			catch (Exception ex)
			{
				CatchException(ex, MethodBase.GetCurrentMethod(), value);
				return ex.Message;
			}
		}

		/// <summary>
		/// Lower-cassette counterpart of BillDispenseFromUp, built the same way.
		/// </summary>
		public string BillDispenseFromDown(UInt16 value)
		{
			try
			{
				byte[] ictData = new byte[7];
				ictData[0] = 0x09;
				ictData[1] = 0x01;
				ictData[2] = 0x01;
				ictData[3] = 0x00;
				ictData[4] = (byte)Cmd.BillDispenseDown;
				ictData[5] = (byte)value;

				ictData[6] = ioBoard.GetCheckSum(ictData);
				return SendData(ictData);
			}
			catch (Exception ex)
			{
				CatchException(ex, MethodBase.GetCurrentMethod(), value);
				return ex.Message;
			}
		}

		public string GetCashboxUseNumber()
		{
			try
			{
				byte[] ictData = new byte[6];
				ictData[0] = 0x09;
				ictData[1] = 0x00;
				ictData[2] = 0x01;
				ictData[3] = 0x00;
				ictData[4] = 64;

				ictData[5] = ioBoard.GetCheckSum(ictData);
				return SendData(ictData);
			}
			catch (Exception ex)
			{
				CatchException(ex, MethodBase.GetCurrentMethod());
				return ex.Message;
			}
		}
		
		/// <summary>
		/// Sends the serial number request and sleeps 50 ms after each send until SerialNumber is
		/// non-empty; Parse fills it when the 12-byte reply arrives. The do-while sends once before
		/// testing, so retry 10 allows up to 11 sends and about 550 ms of sleep. Whatever
		/// SerialNumber holds at the end is returned, even if still empty, and a value already set
		/// before the call stops the loop after one send.
		/// </summary>
		public string GetSerialNumber(int retry = 10)
		{
			
			try
			{
				byte[] ictData = new byte[6];
				ictData[0] = 0x09;
				ictData[1] = 0x00;
				ictData[2] = 0x01;
				ictData[3] = 0x00;
				ictData[4] = 0x0C;

				ictData[5] = ioBoard.GetCheckSum(ictData);

				do
				{
					SendData(ictData);
					Thread.Sleep(50);
				} while (SerialNumber.Length == 0 && retry-- > 0);
			}
			catch (Exception ex)
			{
				CatchException(ex, MethodBase.GetCurrentMethod(), retry);
			}
			return SerialNumber;
		}

		/// <summary>
		/// Copies length bytes starting at start into a new array. If the input is shorter than
		/// start + length, the exception is logged and a zero-filled array of the requested length
		/// is returned instead.
		/// </summary>
		private byte[] GetIoSubData(byte[] dataInput, int start = 2, int length = 24)
		{
			try
			{
				List<byte> used = new List<byte>();
				for (int i = start; i < start + length; i++)
				{
					used.Add(dataInput[i]);
				}
				return used.ToArray();
			}
			catch (Exception ex)
			{
				CatchException(ex, MethodInfo.GetCurrentMethod(), dataInput, start, length);
				return new byte[length];
			}
		}

		/// <summary>
		/// Replies carry the inner packet from index 2 of the frame. Byte 3 of the frame is the
		/// packet's length byte, so the packet spans that many data bytes plus six: a length of 2
		/// gives 8 bytes, copied from frame bytes 2 to 9.
		/// </summary>
		public override JsonReply Parse(byte[] dataInput)
		{
			JsonReply reply = new JsonReply();
			reply.success = true;
			reply.action = ioAction.NoteOut.UnknownAction;
			try
			{
				int dataLen = dataInput[3] + 6;
				byte[] nData = new byte[dataLen];
				Array.Copy(dataInput, 2, nData, 0, nData.Length);
				// io_sub_data holds the frame from index 2 for DataLength - 8 bytes as
				// space-separated hex, and it is added whatever the checksum result.
				var ioSubData = GetIoSubData(dataInput, 2, IO.DataLength - 8);
				reply.data.Add("io_sub_data", BitConverter.ToString(ioSubData).Replace("-", " "));

				byte[] chkData = new byte[dataLen - 1];
				Array.Copy(nData, chkData, chkData.Length);
				// The last packet byte must equal the checksum of all bytes before it. On a
				// mismatch the whole frame is logged and no command is decoded.
				if (nData[dataLen - 1] != ioBoard.GetCheckSum(chkData))
				{
					reply.action = ioAction.NoteOut.NdrFormatError;
					reply.data.Add("message", "Incorrect ICT Check Sum");
					Log.Write(BitConverter.ToString(dataInput), ToString());
				}
				else
				{
					switch ((Cmd)nData[4])
					{
						case Cmd.ACK:
							reply.action = ioAction.NoteOut.NdrAck;
							break;
						case Cmd.NAK:
							reply.action = ioAction.NoteOut.NdrNak;
							break;
						case Cmd.Reply:
							{
								reply.action = ioAction.NoteOut.NdrUndefined;
								// Data replies are told apart by their length byte, not by a type
								// code: lengths 1, 2, 6, 7, 12 and 13 match the number of data
								// bytes each case reads from index 5. Any other length leaves the
								// action at NdrUndefined.
								switch (nData[1])
								{
									case 1:
										reply.action = ioAction.NoteOut.NdrBoxUseNumber;
										reply.data.Add("value", nData[5].ToString());
										break;
									case 2:
										reply.action = ioAction.NoteOut.NdrCheckCashBox;
										BoxStatus up = (BoxStatus) nData[5];
										BoxStatus dn = (BoxStatus) nData[6];
										reply.data.Add("up", up.ToString());
										reply.data.Add("down", dn.ToString());
										break;
									case 6:
										reply.action = ioAction.NoteOut.NdrDispenseNumber;
										reply.data.Add("up_total", nData[5].ToString());
										reply.data.Add("up_output", nData[6].ToString());
										reply.data.Add("down_total", nData[7].ToString());
										reply.data.Add("down_output", nData[8].ToString());
										reply.data.Add("up_reject", nData[9].ToString());
										reply.data.Add("down_reject", nData[10].ToString());
										break;
									case 7:
										reply.action = ioAction.NoteOut.NdrDispenseStatus;
										reply.data.Add("id", nData[5].ToString());
										DispenseStatus ds = (DispenseStatus)nData[6];
										reply.data.Add("new", ds.ToString());
										ds = (DispenseStatus)nData[7];
										reply.data.Add("past_1", ds.ToString());
										ds = (DispenseStatus)nData[8];
										reply.data.Add("past_2", ds.ToString());
										ds = (DispenseStatus)nData[9];
										reply.data.Add("past_3", ds.ToString());
										ds = (DispenseStatus)nData[10];
										reply.data.Add("past_4", ds.ToString());
										ds = (DispenseStatus)nData[11];
										reply.data.Add("past_5", ds.ToString());
										break;
									case 12:
										// The serial number reply only stores the 12 ASCII bytes
										// and leaves the action at NdrUndefined; GetSerialNumber
										// reads the property instead.
										SerialNumber = Encoding.ASCII.GetString(nData, 5, 12);
										break;
									case 13:
										reply.action = ioAction.NoteOut.NdrPollStatus;
										reply.data.Add("id", nData[5].ToString());
										// Poll status holds the id at byte 5, then six statuses,
										// newest first, at every second byte from 7 to 17. Enabled
										// follows only the newest status and is true just when it
										// is Normal.
										Status status;
										status = (Status)nData[7]; reply.data.Add("new", status.ToString());
										if (status == Status.Normal) Enabled = true;
										else Enabled = false;

										status = (Status)nData[9]; reply.data.Add("past_1", status.ToString());
										status = (Status)nData[11]; reply.data.Add("past_2", status.ToString());
										status = (Status)nData[13]; reply.data.Add("past_3", status.ToString());
										status = (Status)nData[15]; reply.data.Add("past_4", status.ToString());
										status = (Status)nData[17]; reply.data.Add("past_5", status.ToString());
										break;
								}
								break;
							}
						default:
							reply.action = ioAction.NoteOut.NdrUndefined;
							break;
					}
				}
				JsonReply.GetTimeStamp(ref reply, dataInput);
				return reply;
			}
			catch (Exception ex)
			{
				CatchException(ex, MethodBase.GetCurrentMethod(), dataInput);
				return reply;
			}
		}

		/// <summary>
		/// Cash box states read from bytes 5 and 6 of the length-2 reply.
		/// </summary>
		enum BoxStatus : byte
		{
			Enough = 0x00,
			NotEnough = 0x01,
			NoUse = 0x02,//未安裝收納部
		}

		/// <summary>
		/// Status codes of the length-13 poll reply; a value not listed here prints as its number.
		/// </summary>
		enum Status : byte
		{
			Normal = 0x00,//正常
			MotorProblem = 0x15,
			SolenoidProblem = 0x16,
			RejectTrayProblem = 0x17,
			UpCassetteOpen = 0x18,
			UpCassetteEnd = 0x19,
			UpCassetteBillJam = 0x1A,
			DownCassetteOpen = 0x1B,
			DownCassetteEnd = 0x1C,
			DownCassetteBillJam = 0x1D,
			BillJamAtEjtSensor = 0x1F,
			BillJamAtDivSensor = 0x20,
			BillJam = 0x21, //交易待測物錢卡住
			JudgeSensorError = 0x22,
			RejectBillOver20 = 0x23
		}

		/// <summary>
		/// Packet command codes: ACK, NAK and Reply come back in byte 4 of replies, and the others
		/// are sent.
		/// </summary>
		enum Cmd : byte
		{
			Reply = 0x00,
			ACK = 0x01,
			NAK = 0x02,
			Reset = 0x0A,
			BillDispense = 0x32,
			BillDispenseTest = 0x33,
			/// <summary>
			/// The single-cassette dispense codes that BillDispenseFromUp and BillDispenseFromDown
			/// send.
			/// </summary>
			BillDispenseUp = 0x38,
			BillDispenseDown = 0x39
		}

		/// <summary>
		/// States reported in bytes 6 to 11 of the length-7 dispense status reply.
		/// </summary>
		enum DispenseStatus : byte
		{
			PowerUp = 0x00,
			Busy = 0x11,
			Finished = 0x22,
			Failed = 0x33
		}

	}
}
