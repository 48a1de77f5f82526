/*
 * Declares the dispenser operations as virtual methods that each return "virtual" until a subclass
 * overrides them; only the class and its subclasses can set TokenAccumulation.
 */
using System;

namespace io.api
{
    /// <summary>
    /// 出幣器: base for token dispensers.
    /// </summary>
    public class TokenOut : Device
    {
        public UInt32 TokenAccumulation { get; protected set; }

        public virtual string OutToken(UInt32 value)
        {
            return "virtual";
        }

        public virtual string ClearToken()
        {
            return "virtual";
        }

        public virtual string CheckOut()
        {
            return "virtual";
        }

        public virtual string Reverse()
        {
            return "virtual";
        }

        public virtual string ClearLeak()
        {
            return "virtual";
        }

        public virtual string CheckLeak()
        {
            return "virtual";
        }

        /// <summary>
        /// value defaults to 0, so the method can be called with no argument.
        /// </summary>
        public virtual string SetTokenAccumulation(UInt32 value = 0)
        {
            return "virtual";
        }
    }
}
