/*
 * Represents an application entry of a user image and converts it to and from its byte form. One
 * constructor takes the fields directly with fixed marker values. The other parses a record
 * payload laid out as machine ID, data type ID, an 8-byte name, a 4-byte little-endian length and
 * then the data. GetSaveData writes that same layout back, and _WrapSaveData then adds the common
 * record header.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace SetCBLUserImage
{
    public class ApplicationRecord : UserImageRecord
    {
        // General
        public byte MachineID { get; private set; }
        public byte DataTypeID { get; private set; }
        public string Name { get; private set; }
        public byte[] ApplicationData { get; private set; }
        public override byte[] GetSaveData()
        {
            MemoryStream output = new MemoryStream();
            output.Write(new byte[] { MachineID, DataTypeID }, 0, 2);
            // The name is cut or space-padded to exactly 8 ASCII bytes, and the parsing
            // constructor trims it back, so "AB" is stored as "AB" followed by six spaces.
            byte[] nameBytes = Encoding.ASCII.GetBytes(Name.Substring(0, Math.Min(Name.Length, 8)).PadRight(8));
            output.Write(nameBytes, 0, nameBytes.Length);
            int length = ApplicationData.Length + 4;
            // Keeps the length field plus data at an even size: 3 data bytes give 7, which rounds
            // up to 8 and leaves one zero byte after the data.
            if (length % 2 == 1)
                length++;
            byte[] data = new byte[length];
            byte[] sizebytes = new byte[4];
            sizebytes[0] = (byte)((ApplicationData.Length) & 0xFF);
            sizebytes[1] = (byte)((ApplicationData.Length >> 8) & 0xFF);
            sizebytes[2] = (byte)((ApplicationData.Length >> 16) & 0xFF);
            sizebytes[3] = (byte)((ApplicationData.Length >> 24) & 0xFF);
            Array.Copy(sizebytes, 0, data, 0, sizebytes.Length);
            Array.Copy(ApplicationData, 0, data, 4, ApplicationData.Length);
            output.Write(data, 0, data.Length);
            return _WrapSaveData(output.ToArray());
        }
        public override string ToString()
        {
            return Name;
        }

        // Constructors
        public ApplicationRecord(byte machineID, byte dataTypeID, string name, byte[] data)
            : base(0x37AE, RecordType.Application, 0xB4BD)
        {
            _Init(machineID, dataTypeID, name, data);
        }
        public ApplicationRecord(ushort marker, RecordType type, ushort unknown1, byte[] data)
            : base(marker, type, unknown1)
        {
            // The first two bytes will always be a machine ID, followed by a folder type,
            // followed by 8 bytes for an applicaiton name.
            string name = Encoding.ASCII.GetString(data, 2, 8).Trim();

            // Get the length of application data.
            int dataLength = data[10] | (data[11] << 8) | (data[12] << 16) | (data[13] << 24);

            // Copy the application data.
            byte[] applicationData = new byte[dataLength];
            // The 4-byte length at offsets 10 to 13 mirrors the size field GetSaveData writes, and
            // the data starts at 14, so any even-length padding after it is not copied.
            Array.Copy(data, 14, applicationData, 0, applicationData.Length);

            _Init(data[0], data[1], name, applicationData);
        }

        // Private methods
        private void _Init(byte machineID, byte dataTypeID, string name, byte[] data)
        {
            MachineID = machineID;
            DataTypeID = dataTypeID;
            Name = name;
            ApplicationData = data;
        }
    }
}
