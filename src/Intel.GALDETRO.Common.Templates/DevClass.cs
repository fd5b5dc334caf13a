namespace Intel.GALDETRO.Common.Templates
{
    /// <summary>
    /// Header of a module in the modules database
    /// </summary>
    public class DevClass
    {
        /// <summary>
        /// Name of the device
        /// </summary>
        public string Dev_name { get; set; }
    }
}
