namespace Intel.GALDETRO.DataBase.Mdb
{
    /// <summary>
    /// Validation of the values read for templates
    /// </summary>
    public static class ValidationMaster
    {
        /// <summary>
        /// True for "NA" (not applicable) and "NR" (not read): the answers that are no value
        /// </summary>
        public static bool IsNAorNR(string value)
        {
            return value == "NA" || value == "NR";
        }
    }
}
