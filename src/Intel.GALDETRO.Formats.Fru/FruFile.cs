using System;
using System.Collections.Generic;
using System.IO;

namespace Intel.GALDETRO.Formats.Fru
{
    /// <summary>
    /// An IPMI FRU information image: the common header and the board info area
    /// </summary>
    public class FruFile
    {
        private static readonly string[] BoardFieldNames = { "Board Manufacturer", "Board Product Name", "Board Serial Number", "Board Part Number", "FRU File ID" };

        private byte language;
        private byte[] mfgDateTime;
        private List<FruRetType> boardFields;

        /// <summary>
        /// The image as bytes
        /// </summary>
        public byte[] BytesStream { get; private set; }

        /// <summary>
        /// Loads an image from a file
        /// </summary>
        public void Load(string path)
        {
            BytesStream = File.ReadAllBytes(path);
        }

        /// <summary>
        /// Returns the 8 bytes of the common header
        /// </summary>
        public byte[] GetCommonHeader()
        {
            byte[] header = new byte[8];
            Array.Copy(BytesStream, header, 8);
            return header;
        }

        /// <summary>
        /// Sets the area offsets (in 8-byte units) of the common header and its checksum
        /// </summary>
        public void SetCommonHeader(byte internalUse, byte chassis, byte board, byte product, byte multiRecord)
        {
            byte[] header = { 1, internalUse, chassis, board, product, multiRecord, 0 };
            Array.Copy(header, BytesStream, header.Length);
            BytesStream[7] = Checksum(BytesStream, 0, 7);
        }

        /// <summary>
        /// Reads the board info area
        /// </summary>
        /// <returns>Manufacturer, Product Name, Serial Number, Part Number, FRU File ID and the custom fields</returns>
        public List<FruRetType> ReadBoarInfoArea()
        {
            int start = GetBoardInfoAreaOffset();
            language = BytesStream[start + 2];
            mfgDateTime = new byte[3];
            Array.Copy(BytesStream, start + 3, mfgDateTime, 0, 3);
            boardFields = new List<FruRetType>();
            for (int pos = start + 6; BytesStream[pos] != 0xC1; pos += 1 + (BytesStream[pos] & 0x3F))
            {
                byte[] data = new byte[BytesStream[pos] & 0x3F];
                Array.Copy(BytesStream, pos + 1, data, 0, data.Length);
                string name = boardFields.Count < BoardFieldNames.Length ? BoardFieldNames[boardFields.Count] : "Custom Field";
                boardFields.Add(new FruRetType(name, DataType.TypeCode, data));
            }
            return boardFields;
        }

        /// <summary>
        /// Returns the 3 bytes of the manufacturing date/time read by ReadBoarInfoArea
        /// </summary>
        public byte[] GetBoardInfoAreaMfgDateTime()
        {
            return mfgDateTime;
        }

        /// <summary>
        /// Returns the board manufacturer read by ReadBoarInfoArea
        /// </summary>
        public FruRetType GetBoardInfoAreaBoardManufacturer()
        {
            return boardFields[0];
        }

        /// <summary>
        /// Returns the board product name read by ReadBoarInfoArea
        /// </summary>
        public FruRetType GetBoardInfoAreaBoardProductName()
        {
            return boardFields[1];
        }

        /// <summary>
        /// Returns the board part number read by ReadBoarInfoArea
        /// </summary>
        public FruRetType GetBoardInfoAreaBoardPartNumber()
        {
            return boardFields[3];
        }

        /// <summary>
        /// Returns the FRU file ID read by ReadBoarInfoArea
        /// </summary>
        public FruRetType GetBoardInfoAreaFruFileId()
        {
            return boardFields[4];
        }

        /// <summary>
        /// Returns the custom fields read by ReadBoarInfoArea
        /// </summary>
        public List<FruRetType> GetBoardInfoAreaCustomFields()
        {
            return boardFields.GetRange(BoardFieldNames.Length, boardFields.Count - BoardFieldNames.Length);
        }

        /// <summary>
        /// Encodes the board info area into the image; the areas behind it keep their bytes and their header offsets follow it
        /// </summary>
        public void SetBoardInfoArea(byte[] mfgDateTime, FruRetType manufacturer, FruRetType productName, FruRetType serialNumber,
                                     FruRetType partNumber, FruRetType fruFileId, List<FruRetType> customFields)
        {
            List<FruRetType> fields = new List<FruRetType> { manufacturer, productName, serialNumber, partNumber, fruFileId };
            fields.AddRange(customFields);

            List<byte> area = new List<byte> { 1, 0, language };
            area.AddRange(mfgDateTime);
            foreach (FruRetType field in fields)
            {
                area.Add((byte)(0xC0 | field.Bytes.Length));
                area.AddRange(field.Bytes);
            }
            area.Add(0xC1);
            while ((area.Count + 1) % 8 != 0)
            {
                area.Add(0);
            }
            area[1] = (byte)((area.Count + 1) / 8);
            area.Add(Checksum(area, 0, area.Count));

            int start = GetBoardInfoAreaOffset();
            int oldLength = BytesStream[start + 1] * 8;
            byte[] stream = new byte[BytesStream.Length - oldLength + area.Count];
            Array.Copy(BytesStream, stream, start);
            area.CopyTo(stream, start);
            Array.Copy(BytesStream, start + oldLength, stream, start + area.Count, BytesStream.Length - start - oldLength);
            for (int i = 1; i <= 5; i++)
            {
                if (stream[i] > stream[3])
                {
                    stream[i] = (byte)(stream[i] + (area.Count - oldLength) / 8);
                }
            }
            stream[7] = Checksum(stream, 0, 7);

            BytesStream = stream;
            this.mfgDateTime = mfgDateTime;
            boardFields = fields;
        }

        private int GetBoardInfoAreaOffset()
        {
            if (BytesStream[3] == 0)
            {
                throw new Exception("The FRU image has no board info area");
            }
            return BytesStream[3] * 8;
        }

        private static byte Checksum(IList<byte> bytes, int start, int count)
        {
            int sum = 0;
            for (int i = start; i < start + count; i++)
            {
                sum += bytes[i];
            }
            return (byte)(-sum & 0xFF);
        }
    }
}
