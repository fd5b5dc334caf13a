namespace Intel.GALDETRO.Common.Templates
{
    /// <summary>
    /// A template of a module in the modules database: where a value is read and what it means
    /// </summary>
    public class Template1
    {
        /// <summary>
        /// Device ID of the module that holds the template
        /// </summary>
        public string devid = string.Empty;

        /// <summary>
        /// How the value is read, such as "smbus"
        /// </summary>
        public string access_type = string.Empty;

        /// <summary>
        /// Address the value is read at
        /// </summary>
        public string spare1 = string.Empty;

        /// <summary>
        /// Command or register the value is read with
        /// </summary>
        public string function = string.Empty;

        /// <summary>
        /// The expected board pattern, or "NA"
        /// </summary>
        public string comments = string.Empty;

        /// <summary>
        /// "true" when the pattern must match, "false" when it must not
        /// </summary>
        public string logicCondition = string.Empty;

        /// <summary>
        /// The value that means the sub card is there
        /// </summary>
        public string spare5 = string.Empty;

        /// <summary>
        /// Device ID of the sub card
        /// </summary>
        public string spare6 = string.Empty;

        /// <summary>
        /// Vendor ID of the sub card
        /// </summary>
        public string spare7 = string.Empty;

        /// <summary>
        /// Name of the sub card
        /// </summary>
        public string spare8 = string.Empty;

        /// <summary>
        /// "t" for the target, else the host
        /// </summary>
        public string memSpace = string.Empty;

        /// <summary>
        /// Device ID of the device whose bar the sub card is accessed through
        /// </summary>
        public string sub_access_device_id = string.Empty;

        /// <summary>
        /// Vendor ID of the device whose bar the sub card is accessed through
        /// </summary>
        public string sub_access_vendor_id = string.Empty;

        /// <summary>
        /// Number of that bar
        /// </summary>
        public string sub_bar = string.Empty;

        /// <summary>
        /// Offset of the sub card from that bar
        /// </summary>
        public string sub_offset = string.Empty;
    }
}
