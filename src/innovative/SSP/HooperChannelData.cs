namespace io.api.innovative.SSP
{
    /// <summary>One coin channel: value in hundredths, currency and the coins held.</summary>
    public class HooperChannelData
    {
        public int Value;
        public char[] Currency = new char[3];
        public int Level;
    }
}
