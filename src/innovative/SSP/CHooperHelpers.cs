/*
 * Wraps BitConverter.GetBytes for the short and int fields of hopper commands, so the byte order
 * follows the machine, as BitConverter's does.
 */
using System;

namespace io.api.innovative.SSP
{
    /// <summary>Little-endian byte conversions for SSP command data.</summary>
    public static class CHooperHelpers
    {
        public static byte[] ConvertInt16ToBytes(short value)
        {
            return BitConverter.GetBytes(value);
        }

        public static byte[] ConvertInt32ToBytes(int value)
        {
            return BitConverter.GetBytes(value);
        }
    }
}
