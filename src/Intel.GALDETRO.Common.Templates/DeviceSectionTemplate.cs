namespace Intel.GALDETRO.Common.Templates
{
    /// <summary>
    /// One device section of system.ini
    /// </summary>
    public class DeviceSectionTemplate
    {
        /// <summary>
        /// "host" or "target"
        /// </summary>
        public string MemSpace { get; set; }

        /// <summary>
        /// Device ID
        /// </summary>
        public string DeviceID { get; set; }

        /// <summary>
        /// Bus number
        /// </summary>
        public string Bus { get; set; }

        /// <summary>
        /// Device number
        /// </summary>
        public string Device { get; set; }

        /// <summary>
        /// Function number
        /// </summary>
        public string Function { get; set; }

        /// <summary>
        /// BaseAddress0..BaseAddress5
        /// </summary>
        public string[] BaseAddress { get; set; }
    }
}
