/*
 * Drives a token hopper over the shared serial port. Each command method builds a frame of
 * IO.DataLength bytes that starts with 0xF5 and the device ID, then passes it to SendCmd. SendCmd
 * stamps the time, fills in the checksum and the 0xFA tail, writes the frame under a lock on
 * IO.Port and returns the hex string it logged. Parse decodes board replies into a JsonReply and
 * updates Enabled and TokenAccumulation. Frame layouts depend on IO.Version: from ATM2_0 on, a
 * command byte follows the ID, and the check, reverse, leak and accumulation commands return an
 * empty string on older boards.
 */
using System;
using System.Reflection;

namespace io.api
{
	public class Hopper : TokenOut
	{
		public Hopper()
		{
			ID = DeviceID.HOPPER;
		}


		/// <summary>
		/// Finishes and sends a frame the caller has filled from index 0. The time stamp goes at
		/// IndexDataTail - 5, the checksum at IndexDataTail - 1 and 0xFA at IndexDataTail, so
		/// callers must leave those positions free for data. On failure the exception message is
		/// returned instead of the hex dump.
		/// </summary>
		private string SendCmd(byte[] buffer)
		{
			try
			{
				Device.SetTimeStamp(ref buffer, IO.IndexDataTail - 5);

				// Both trailer positions are zeroed before GetCheckSum reads the buffer, so the
				// sum is taken with them at zero rather than with leftover bytes, such as the
				// random fill some callers use.
				buffer[IO.IndexDataTail] = 0x00;
				buffer[IO.IndexDataTail - 1] = 0x00;
				buffer[IO.IndexDataTail - 1] = ioBoard.GetCheckSum(buffer);
				buffer[IO.IndexDataTail] = 0xFA;
				// Every sender shown here locks IO.Port, so frames from different devices sharing
				// the port are written one at a time.
				lock (IO.Port) IO.Port.Write(buffer, 0, buffer.Length);
				string dataOutput = BitConverter.ToString(buffer);
				Log.Write(dataOutput);
				return dataOutput;
			}
			catch (Exception ex)
			{
				CatchException(ex, MethodBase.GetCurrentMethod(), buffer);
				return ex.Message;
			}
		}

		/// <summary>
		/// Asks the hopper to pay out value tokens. The count field is three bytes, least
		/// significant first as BitConverter gives them on a little-endian host, so 300 (0x12C) is
		/// sent as 2C 01 00 and a fourth byte of value is not sent.
		/// </summary>
		public override string OutToken(UInt32 value)
		{
			try
			{
				byte[] buffer = new byte[IO.DataLength];
				byte[] valueArray = BitConverter.GetBytes(value);
				int idx = 0;
				buffer[idx++] = 0xF5;
				buffer[idx++] = (Byte)ID;

				// Newer boards expect the Output command byte after the ID; on older ones the
				// count follows the ID directly, one position earlier.
				if (IO.Version >= IO.ATM2_0)
					buffer[idx++] = (byte)Cmd.Output;

				buffer[idx++] = valueArray[0];
				buffer[idx++] = valueArray[1];
				buffer[idx++] = valueArray[2];


				return SendCmd(buffer);

			}
			catch (Exception ex)
			{
				CatchException(ex, MethodBase.GetCurrentMethod(), value);
				return ex.Message;
			}
		}

		/// <summary>
		/// Empties the hopper. On ATM2_0 and later the frame is F5, ID, Empty; on older boards byte
		/// 1 carries Empty_Ver1_0 where other frames put a device ID.
		/// </summary>
		public override string ClearToken()
		{
			try
			{
				byte[] buffer = new byte[IO.DataLength];
				buffer[0] = 0xF5;
				if (IO.Version >= IO.ATM2_0)
				{
					buffer[1] = (Byte)ID;
					buffer[2] = (byte)Cmd.Empty;
				}
				else
				{
					buffer[1] = (byte)Cmd.Empty_Ver1_0;
					// On older boards a Hopper with ID HOPPER_EMPTY and this IO is added to
					// IO.DeviceList, and the Exists check keeps repeated calls from adding a
					// second one.
					if (!IO.DeviceList.Exists(dev => dev.ID == DeviceID.HOPPER_EMPTY))
					{
						IO.DeviceList.Add(new Hopper() { ID = DeviceID.HOPPER_EMPTY, IO = IO });
					}
				}

				return SendCmd(buffer);

			}
			catch (Exception ex)
			{
				CatchException(ex, MethodBase.GetCurrentMethod());
				return ex.Message;
			}
		}

		/// <summary>
		/// Requests the board's payout counters, which Parse reads under CheckOut. The buffer is
		/// filled with random bytes, then the header overwrites the first three, and SendCmd
		/// overwrites the time stamp, checksum and tail, so only the remaining positions stay
		/// random.
		/// </summary>
		public override string CheckOut()
		{
			try
			{
				if (IO.Version < IO.ATM2_0) return "";
				byte[] buffer = new byte[IO.DataLength];
				Random random = new Random();
				random.NextBytes(buffer);
				buffer[0] = 0xF5;
				buffer[1] = (Byte)ID;
				buffer[2] = (byte)Cmd.CheckOut;
				
				return SendCmd(buffer);

			}
			catch (Exception ex)
			{
				CatchException(ex, MethodBase.GetCurrentMethod());
				return ex.Message;
			}
		}

		/// <summary>
		/// Sends the Reverse command with the same random fill and header layout as CheckOut.
		/// </summary>
		public override string Reverse()
		{
			try
			{
				if (IO.Version < IO.ATM2_0) return "";
				byte[] buffer = new byte[IO.DataLength];
				Random random = new Random();
				random.NextBytes(buffer);
				buffer[0] = 0xF5;
				buffer[1] = (Byte)ID;
				buffer[2] = (byte)Cmd.Reverse;
				
				return SendCmd(buffer);

			}
			catch (Exception ex)
			{
				CatchException(ex, MethodBase.GetCurrentMethod());
				return ex.Message;
			}
		}

		/// <summary>
		/// ClearLeak and CheckLeak send the same CheckLeak command code and differ only in byte 3:
		/// 0x00 here, 0x01 in CheckLeak.
		/// </summary>
		public override string ClearLeak()
		{
			try
			{
				if (IO.Version < IO.ATM2_0) return "";
				byte[] buffer = new byte[IO.DataLength];
				Random random = new Random();
				random.NextBytes(buffer);
				buffer[0] = 0xF5;
				buffer[1] = (Byte)ID;
				buffer[2] = (byte)Cmd.CheckLeak;
				buffer[3] = 0x00;
				
				return SendCmd(buffer);

			}
			catch (Exception ex)
			{
				CatchException(ex, MethodBase.GetCurrentMethod());
				return ex.Message;
			}
		}
		/// <summary>
		/// Same frame as ClearLeak with byte 3 set to 0x01; Parse reports the reply as a three-byte
		/// leak_count.
		/// </summary>
		public override string CheckLeak()
		{
			try
			{
				if (IO.Version < IO.ATM2_0) return "";
				byte[] buffer = new byte[IO.DataLength];
				Random random = new Random();
				random.NextBytes(buffer);
				buffer[0] = 0xF5;
				buffer[1] = (Byte)ID;
				buffer[2] = (byte)Cmd.CheckLeak;
				buffer[3] = 0x01;
				
				return SendCmd(buffer);

			}
			catch (Exception ex)
			{
				CatchException(ex, MethodBase.GetCurrentMethod());
				return ex.Message;
			}
		}
		/// <summary>
		/// Sends value as a four-byte field at bytes 4 to 7, least significant first, leaving byte
		/// 3 zero; 1000 (0x3E8) goes out as E8 03 00 00. Unlike the check commands, the buffer is
		/// not randomly filled, so unused positions stay zero.
		/// </summary>
		public override string SetTokenAccumulation(UInt32 value = 0)//銅板溢滿計數器
		{
			try
			{
				if (IO.Version < IO.ATM2_0) return "";
				byte[] buffer = new byte[IO.DataLength];
				buffer[0] = 0xF5;
				buffer[1] = (Byte)ID;
				buffer[2] = (byte)Cmd.SetTokenAccumulation;

				byte[] tokenBytes = BitConverter.GetBytes(value);
				buffer[4] = tokenBytes[0];
				buffer[5] = tokenBytes[1];
				buffer[6] = tokenBytes[2];
				buffer[7] = tokenBytes[3];

				return SendCmd(buffer);
			}
			catch (Exception ex)
			{
				CatchException(ex, MethodBase.GetCurrentMethod());
				return ex.Message;
			}
		}

		/// <summary>
		/// Starts from a reply marked successful with UnknownAction, which unrecognised command
		/// bytes leave unchanged. On an exception, the partly filled reply is returned with success
		/// still true.
		/// </summary>
		public override JsonReply Parse(byte[] dataInput)
		{
			JsonReply reply = new JsonReply();
			reply.success = true;
			reply.action = ioAction.TokenOut.UnknownAction;
			try
			{
				if (IO.Version >= IO.ATM2_0) //newer ctrl board
				{
					switch (dataInput[2])
					{
						case (int)Cmd.Empty:
						// The Output and Empty replies share the same layout: a 3-byte count, a
						// completion flag, an error code at byte 11, and the accumulation at bytes
						// 12 to 15.
						case (int)Cmd.Output:
							Enabled = true;
							byte[] part = new byte[4];
							part[0] = dataInput[3];
							part[1] = dataInput[4];
							part[2] = dataInput[5];
							// The fourth byte of part stays zero, so the three reply bytes form
							// the whole count: 05 00 00 gives 5.
							uint tokenCount = BitConverter.ToUInt32(part, 0);
							bool completed = dataInput[6] == 0x00;
							MCU.ErrorCode errorcode = (MCU.ErrorCode)dataInput[11];

							byte[] tokenAccumulationArray = new byte[4];
							tokenAccumulationArray[0] = dataInput[12];
							tokenAccumulationArray[1] = dataInput[13];
							tokenAccumulationArray[2] = dataInput[14];
							tokenAccumulationArray[3] = dataInput[15];
							TokenAccumulation = BitConverter.ToUInt32(tokenAccumulationArray, 0);

							reply.action = ioAction.TokenOut.Output;
							reply.data.Add("value", tokenCount.ToString());
							reply.data.Add("completed", completed.ToString());
							reply.data.Add("token_accumulation", TokenAccumulation.ToString());
							reply.data.Add("error_code", errorcode.ToString());
							// token_leak and sensor_error are tested as flags of the same error
							// code byte, so both can be true in one reply.
							reply.data.Add("token_leak", errorcode.HasFlag(MCU.ErrorCode.TOKEN_LEAK).ToString());
							reply.data.Add("sensor_error", errorcode.HasFlag(MCU.ErrorCode.HOPPER_SENSOR).ToString());
							break;
						case (int)Cmd.CheckOut:
						// Command byte CheckOut + 1 (0x03) has the same layout but is reported as
						// an MCU power-off instead of a check result.
						case (int)Cmd.CheckOut + 1:
							reply.action = ioAction.TokenOut.CheckResult;
							if (dataInput[2] == (int)Cmd.CheckOut + 1)
								reply.action = ioAction.MCU.PowerOff;
							byte[] tokenOutArray = new byte[4];
							tokenOutArray[0] = dataInput[3];
							tokenOutArray[1] = dataInput[4];
							tokenOutArray[2] = dataInput[5];
							tokenOutArray[3] = dataInput[6];
							UInt32 tokenOut = BitConverter.ToUInt32(tokenOutArray, 0);

							byte[] tokenSettingArray = new byte[4];
							tokenSettingArray[0] = dataInput[7];
							tokenSettingArray[1] = dataInput[8];
							tokenSettingArray[2] = dataInput[9];
							tokenSettingArray[3] = dataInput[10];
							UInt32 tokenSetting = BitConverter.ToUInt32(tokenSettingArray, 0);

							byte[] tokenAccumulationArray2 = new byte[4];
							tokenAccumulationArray2[0] = dataInput[12];
							tokenAccumulationArray2[1] = dataInput[13];
							tokenAccumulationArray2[2] = dataInput[14];
							tokenAccumulationArray2[3] = dataInput[15];
							TokenAccumulation = BitConverter.ToUInt32(tokenAccumulationArray2, 0);

							reply.data.Add("token_out", tokenOut.ToString());
							reply.data.Add("token_setting", tokenSetting.ToString());
							reply.data.Add("token_accumulation", TokenAccumulation.ToString());
							// Remaining payout is the setting minus the tokens paid: a setting of
							// 10 with 4 paid gives token_out_remain 6.
							UInt32 outValue = tokenSetting - tokenOut;
							reply.data.Add("token_out_remain", outValue.ToString());
							break;
						case (int)Cmd.Reverse:
							reply.action = ioAction.TokenOut.Reverse;
							break;
						case (int)Cmd.CheckLeak:
							// Four bytes are read from index 3 and masked to the low three, so the
							// leak count is a three-byte field: 07 00 00 FF gives 7.
							UInt32 value = BitConverter.ToUInt32(dataInput, 3);
							value &= 0x00FFFFFF;
							reply.action = ioAction.TokenOut.Error;
							reply.data.Add("leak_count", value.ToString());
							break;
						default:
							break;
					}
				}
				else
				{
					Enabled = true;//ready for hopper w/o mcu
					// Older replies have no command byte: the count sits at bytes 2 to 4 and the
					// completion flag at byte 5, and any such reply sets Enabled.
					byte[] valueArray = new byte[4];
					valueArray[0] = dataInput[2];
					valueArray[1] = dataInput[3];
					valueArray[2] = dataInput[4];
					uint value = BitConverter.ToUInt32(valueArray, 0);
					bool completed = dataInput[5] == 0x00;

					reply.action = ioAction.TokenOut.Output;
					reply.data.Add("value", value.ToString());
					reply.data.Add("completed", completed.ToString());
				}

				// The reply's time stamp is taken from the input on every path that does not
				// throw.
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
		/// Command codes sent in byte 2 of newer frames and matched against byte 2 of replies;
		/// Empty_Ver1_0 goes in byte 1 of older frames.
		/// </summary>
		public enum Cmd : byte
		{
			Empty = 0x00,
			Output = 0x01,
			CheckOut = 0x02,
			Reverse = 0x04,
			CheckLeak = 0x05,
			SetTokenAccumulation = 0x06,
			Empty_Ver1_0 = 0x0B,
		}
	}
}
