namespace io.api
{
    /// 版次 XXX v1.0.0

    /// <summary>
    /// 讀卡機
    /// </summary>
    public class CardReader : Device
    {
        /// <summary>
        /// 延長資料長度為 64 bytes
        /// </summary>
        public int DataLengthExtend { get; protected set; }

        /// <summary>
        /// 設定讀卡機

        /// </summary>
        /// 不同物件有不同設定

        /// <param name="setting"></param>
        /// <returns></returns>
        public virtual string Set(byte setting)
        {
            // Base placeholder: it sends nothing and returns the text "virtual" unless a subclass
            // overrides it.
            return "virtual";
        }

        /// <summary>
        /// 寫入資料

        /// </summary>
        /// <param name="data">部分物件延長資料長度為 64 bytes</param>
        /// <returns></returns>
        public virtual string WriteData(byte[] data)
        {
            // Same placeholder behaviour as Set.
            return "virtual";
        }
    }
}
