using System;
using ITLlib;

namespace io.api.innovative
{
    /// <summary>
    /// What the validator's and the hopper's SSP sessions share: the comms object, the command
    /// structure (both also exposed under the names the callers use) and the eSSP key exchange.
    /// </summary>
    public class SspSession
    {
        protected SSPComms eSSP = new SSPComms();
        protected SSP_COMMAND cmd = new SSP_COMMAND();
        private readonly SSP_KEYS keys = new SSP_KEYS();

        public SSPComms SSPComms => eSSP;
        public SSP_COMMAND CommandStructure => cmd;

        protected void Command(params byte[] data)
        {
            Array.Copy(data, cmd.CommandData, data.Length);
            cmd.CommandDataLength = (byte)data.Length;
        }

        private static byte[] With(byte command, ulong value)
        {
            byte[] data = new byte[9];
            data[0] = command;
            Array.Copy(BitConverter.GetBytes(value), 0, data, 1, 8);
            return data;
        }

        /// <summary>
        /// Syncs and runs the key exchange in clear on the open port, each step through send (true
        /// for an OK reply); the agreed key then goes into cmd.Key for the encrypted commands.
        /// </summary>
        protected bool ExchangeKeys(Func<byte[], bool> send)
        {
            cmd.EncryptionStatus = false;
            if (!send(new[] { CCommands.SSP_CMD_SYNC }))
                return false;
            eSSP.InitiateSSPHostKeys(keys, cmd);
            if (!send(With(CCommands.SSP_CMD_SET_GENERATOR, keys.Generator))
                || !send(With(CCommands.SSP_CMD_SET_MODULUS, keys.Modulus))
                || !send(With(CCommands.SSP_CMD_REQUEST_KEY_EXCHANGE, keys.HostInter)))
                return false;
            keys.SlaveInterKey = BitConverter.ToUInt64(cmd.ResponseData, 1);
            eSSP.CreateSSPHostEncryptionKey(keys);
            cmd.Key.FixedKey = 0x0123456701234567;
            cmd.Key.VariableKey = keys.KeyHost;
            return true;
        }
    }
}
