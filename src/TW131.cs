/*
 * Handles coin-in reports from the TW131 acceptor. Parse answers each frame it receives at once
 * with a confirm frame built by TokenInConfirm. It reports the frame as GetToken, with a flag that
 * tells whether it repeats the previous frame. Enable, Disable and Check pass through to IO flag
 * and component calls.
 */
using System;
using System.Linq;
using System.Reflection;
using static io.api.ioComponent;

namespace io.api
{
	public class TW131 : TokenIn
	{

		/// <summary>
		/// Holds the last frame Parse saw, so a repeat is detected only against the frame
		/// immediately before it.
		/// </summary>
		private byte[] prevDataInput { get; set; }

		public TW131()
		{
			ID = DeviceID.TW131;
			Part = PartType.TW131;
		}
		/// <summary>
		/// Builds the confirmation from the received frame. Byte 0 and the tail byte are copied,
		/// and byte 1 is the received byte less 128, so 0x85 becomes 0x05. Bytes 2 to 5 echo the
		/// four bytes at IndexDataTail - 5 to IndexDataTail - 2, the positions where the senders
		/// here place the time stamp.
		/// </summary>
		public string TokenInConfirm(byte[] dataInput)
		{
			try
			{
				byte[] buffer = new byte[IO.DataLength];
				buffer[0] = dataInput[0];
				buffer[1] = (Byte)(dataInput[1] - 128);
				buffer[2] = dataInput[IO.IndexDataTail - 5];
				buffer[3] = dataInput[IO.IndexDataTail - 4];
				buffer[4] = dataInput[IO.IndexDataTail - 3];
				buffer[5] = dataInput[IO.IndexDataTail - 2];
				
				buffer[IO.IndexDataTail - 1] = ioBoard.GetCheckSum(buffer);
				buffer[IO.IndexDataTail] = dataInput[IO.IndexDataTail];

				lock (IO.Port) IO.Port.Write(buffer, 0, buffer.Length);
				string dataOutput = BitConverter.ToString(buffer);
				Log.Write(dataOutput);
				return dataOutput;
			}
			catch (Exception ex)
			{
				CatchException(ex, MethodBase.GetCurrentMethod(), dataInput);
				return ex.Message;
			}
		}

		public override string Enable()
		{
			return IO.turnOn(Flag.TOKEN_IN_ENABLE);
		}

		public override string Disable()
		{
			return IO.turnOff(Flag.TOKEN_IN_ENABLE);
		}

		public override string Check()
		{
			return IO.checkComponent();
		}

		public override JsonReply Parse(byte[] dataInput)
		{
			JsonReply reply = new JsonReply();
			reply.success = true;
			reply.action = ioAction.TokenIn.UnknownAction;
			try
			{
				reply.action = ioAction.TokenIn.GetToken;
				// A frame the board sends again carries the same bytes, time stamp included.
				bool isRepeat = prevDataInput != null && prevDataInput.SequenceEqual(dataInput);
				prevDataInput = dataInput;
				reply.data.Add("repeat", isRepeat.ToString());
				reply.data.Add("cmd_reply", TokenInConfirm(dataInput));
				reply.data.Add("time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffff"));
				JsonReply.GetTimeStamp(ref reply, dataInput);
				return reply;
			}
			catch (Exception ex)
			{
				// Unlike the other parsers here, a failure marks the reply unsuccessful.
				CatchException(ex, MethodBase.GetCurrentMethod(), dataInput);
				reply.success = false;
				return reply;
			}
		}
	}
}
