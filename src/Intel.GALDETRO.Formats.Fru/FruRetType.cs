using System.Text;

namespace Intel.GALDETRO.Formats.Fru
{
    /// <summary>
    /// A field of a FRU area
    /// </summary>
    public class FruRetType
    {
        /// <summary>
        /// Creates a field
        /// </summary>
        /// <param name="fieldName">name of the field, such as "Board Product Name"</param>
        /// <param name="dataType">how the data is coded</param>
        /// <param name="bytes">the data, without its type/length byte</param>
        public FruRetType(string fieldName, DataType dataType, byte[] bytes)
        {
            FieldName = fieldName;
            Bytes = bytes;
        }

        /// <summary>
        /// Name of the field
        /// </summary>
        public string FieldName { get; private set; }

        /// <summary>
        /// The data, without its type/length byte
        /// </summary>
        public byte[] Bytes { get; private set; }

        /// <summary>
        /// The data as text
        /// </summary>
        public string Sstring
        {
            get { return Encoding.ASCII.GetString(Bytes); }
        }
    }
}
