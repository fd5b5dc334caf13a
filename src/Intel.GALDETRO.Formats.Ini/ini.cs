namespace Intel.GALDETRO.Formats.Ini
{
    /// <summary>
    /// An ini file: reads its keys through IniControl
    /// </summary>
    public class ini
    {
        private string path;

        /// <summary>
        /// Binds to the ini file at the given path
        /// </summary>
        /// <param name="path">path to the ini file</param>
        public ini(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Reads the value of a key, empty when missing
        /// </summary>
        /// <param name="section">section name</param>
        /// <param name="key">key name</param>
        public string IniReadValue(string section, string key)
        {
            return IniControl.IniReadValue(path, section, key);
        }
    }
}
