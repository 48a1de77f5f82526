namespace io.api.innovative.SSP
{
    public static class Global
    {
        /// <summary>The amount of the last dispensed event, in currency units.</summary>
        public static double HOOPER_Paid;
    }
}
