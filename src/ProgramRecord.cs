/*
 * Represents a calculator program entry of a user image. The payload starts with the machine ID,
 * the data type ID, a 16-bit name length and the name. A size block follows whose form depends on
 * the machine ID. The parsing constructor reads this layout, and GetSaveData writes it with an
 * 8-byte name before _WrapSaveData adds the common record header.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace SetCBLUserImage
{
    public class ProgramRecord : UserImageRecord
    {
        // General
        public byte MachineID { get; private set; }
        public byte DataTypeID { get; private set; }
        public string Name { get; private set; }
        public byte[] ProgramData { get; private set; }
        public override byte[] GetSaveData()
        {
            MemoryStream output = new MemoryStream();
            output.Write(new byte[] { 
                MachineID, 
                DataTypeID,
                8,
                0 }, 
                0, 4);
            // The name is zero-padded to 8 bytes; a name longer than 8 characters does not fit,
            // and the GetBytes call throws.
            byte[] nameBytes = new byte[8];
            Encoding.ASCII.GetBytes(Name, 0, Name.Length, nameBytes, 0);
            output.Write(nameBytes, 0, nameBytes.Length);
            byte[] contentBytes;
            byte[] sizeBytes;
            // IDs from 0x88 up, which UserImageRecord.LoadFromFile gives as 0x88, 0x89 and 0x98,
            // use one 16-bit size with even padding. For example, 5 data bytes are written as 05
            // 00, the data and one zero byte.
            if (MachineID >= 0x88)
            {
                int length = ProgramData.Length + 2;
                if (length % 2 == 1)
                    length++;
                contentBytes = new byte[length];
                sizeBytes = new byte[2];
                sizeBytes[0] = (byte)(ProgramData.Length & 0xFF);
                sizeBytes[1] = (byte)((ProgramData.Length >> 8) & 0xFF);
            }
            else
            {
                // Lower IDs write two 16-bit sizes, the data length plus 2 and then the data
                // length, so 5 bytes give 07 00 05 00; odd totals are padded later by
                // _WrapSaveData.
                contentBytes = new byte[ProgramData.Length + 4];
                sizeBytes = new byte[4];
                sizeBytes[0] = (byte)(((ProgramData.Length + 2) & 0xFF));
                sizeBytes[1] = (byte)(((ProgramData.Length + 2) >> 8) & 0xFF);
                sizeBytes[2] = (byte)(ProgramData.Length & 0xFF);
                sizeBytes[3] = (byte)((ProgramData.Length >> 8) & 0xFF);
            }
            Array.Copy(sizeBytes, 0, contentBytes, 0, sizeBytes.Length);
            Array.Copy(ProgramData, 0, contentBytes, sizeBytes.Length, ProgramData.Length);
            output.Write(contentBytes, 0, contentBytes.Length);
            return _WrapSaveData(output.ToArray());
        }
        public override string ToString()
        {
            return Name;
        }

        // Constructors
        public ProgramRecord(byte machineID, byte dataTypeID, string name, byte[] data)
            : base(0x37AE, RecordType.Program, 0xB4BD)
        {
            _Init(machineID, dataTypeID, name, data);
        }
        public ProgramRecord(ushort marker, RecordType type, ushort unknown1, byte[] data)
            : base(marker, type, unknown1)
        {
            // Get the length of the program name.
            int nameLength = (data[2]) | (data[3] << 8);

            // Get the program name, without the zero bytes GetSaveData pads it with.
            string name = Encoding.ASCII.GetString(data, 4, nameLength).TrimEnd('\0');

            // Decode data here!
            int dataLength;
            byte[] programData;
            if (data[0] >= 0x88)
            {
                dataLength = (data[4 + nameLength]) | (data[4 + nameLength + 1] << 8);
                programData = new byte[dataLength];
                Array.Copy(data, 4 + nameLength + 2, programData, 0, programData.Length);
            }
            else
            {
                // Only the second 16-bit size is read here. With the 8-character name field
                // GetSaveData writes, the data starts at offset 16, or at offset 14 in the
                // 0x88-and-up form above.
                dataLength = (data[4 + nameLength + 2]) | (data[4 + nameLength + 3] << 8);
                programData = new byte[dataLength];
                Array.Copy(data, 4 + nameLength + 4, programData, 0, programData.Length);
            }

            // Initialize!
            _Init(data[0], data[1], name, programData);
        }


        // Private methods
        private void _Init(byte machineID, byte dataTypeID, string name, byte[] data)
        {
            MachineID = machineID;
            DataTypeID = dataTypeID;
            Name = name;
            ProgramData = data;
        }
    }
}
