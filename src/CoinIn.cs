namespace io.api
{
    /// 版次 XXX v1.0.0

    /// <summary>
    /// 入幣器
    /// </summary>
    public class CoinIn : Device
    {

        /// <summary>
        /// 查看入幣設定
        /// </summary>
        /// <returns></returns>
        public virtual string Check()
        {
            // Placeholder that returns "virtual" unless a subclass overrides Check.
            return "virtual";
        }
    }
}
