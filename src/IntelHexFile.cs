/*
 * Reads and writes a container made of the "**TIFL**" header, a fixed block of fields up to offset
 * 74, a 4-byte size and an ASCII Intel HEX text body. Load parses the header fields, decodes each
 * HEX line into an address-to-byte map, and flattens that map into Data, which spans the lowest to
 * the highest address. GetSaveData rebuilds the header and re-encodes Data as HEX lines, counting
 * addresses from the start of Data. The isApp flag chooses how extended segment address records
 * turn into absolute addresses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SetCBLUserImage
{
    public class IntelHexFile
    {
        private const string _HEADER = "**TIFL**";
        public string Header { get; set; }
        public ushort Revision { get; set; }
        public int ObjectType { get; set; }
        public int Unknown1 { get; set; }
        public byte[] DateTime { get; set; }
        public string Name { get; set; }
        public byte DeviceType { get; set; }
        public byte DataType { get; set; }
        public byte[] Data { get; set; }

        private IntelHexFile()
        {
        }

        public static IntelHexFile Load(FileStream input, bool isApp)
        {
            return Load(input, isApp, false);
        }
        public static IntelHexFile Load(string fileName, bool isApp)
        {
            return Load(fileName, isApp, false);
        }
        public static IntelHexFile Load(string fileName, bool isApp, bool ignoreChecksums)
        {
            using FileStream input = new FileStream(fileName, FileMode.Open);
            IntelHexFile output = Load(input, isApp, ignoreChecksums);
            input.Close();
            return output;
        }
        public static IntelHexFile Load(FileStream input, bool isApp, bool ignoreChecksums)
        {
            // Offsets below, such as the size field at 74, are taken from this start so that
            // several containers can be read one after another from one stream, as
            // CBL2OSUpdate.Load does.
            long beginPosition = input.Position;
            IntelHexFile output = new IntelHexFile();
            byte[] headerBytes = new byte[_HEADER.Length];
            input.Read(headerBytes, 0, headerBytes.Length);
            output.Header = Encoding.ASCII.GetString(headerBytes);
            if (output.Header != _HEADER)
                throw new FileLoadException("Invalid header: " + output.Header);
            byte[] revisionBytes = new byte[2];
            input.Read(revisionBytes, 0, revisionBytes.Length);
            output.Revision = (ushort)((revisionBytes[0]) | ((revisionBytes[1] << 8)));
            output.ObjectType = input.ReadByte();
            output.DateTime = new byte[4];
            input.Read(output.DateTime, 0, output.DateTime.Length);
            output.Unknown1 = input.ReadByte();
            int nameLength = input.ReadByte();
            byte[] nameBytes = new byte[31];
            input.Read(nameBytes, 0, nameBytes.Length);
            // The length byte before the 31-byte name field is clamped to 31, so a length of 40
            // still reads only 31 characters.
            output.Name = Encoding.ASCII.GetString(nameBytes, 0, Math.Min(nameLength, nameBytes.Length));
            output.DeviceType = (byte)input.ReadByte();
            output.DataType = (byte)input.ReadByte();
            input.Seek(beginPosition + 74, SeekOrigin.Begin);
            byte[] dataSizeBytes = new byte[4];
            input.Read(dataSizeBytes, 0, dataSizeBytes.Length);
            int dataSize = (dataSizeBytes[0]) | (dataSizeBytes[1] << 8) | (dataSizeBytes[2] << 16) | (dataSizeBytes[3] << 24);
            byte[] hexFileData = new byte[dataSize];
            // This read leaves the stream at beginPosition plus 78 plus dataSize, which is where
            // the next container begins.
            input.Read(hexFileData, 0, dataSize);
            StringReader hexFileReader = new StringReader(Encoding.ASCII.GetString(hexFileData));
            int baseaddr = 0;
            Dictionary<int, byte> fileMem = new Dictionary<int, byte>();
            while (true)
            {
                string line = hexFileReader.ReadLine();
                if (line == null) break;
                if (string.IsNullOrEmpty(line)) continue;
                // A valid line is ':' followed by an even number of hex digits, so its total
                // length is odd; blank lines are skipped.
                if (line[0] != ':' || line.Length % 2 != 1)
                    throw new FileLoadException("Invalid line found: " + line);
                byte[] bytes = new byte[(line.Length - 1) / 2];
                for (int i = 0; i < bytes.Length; i++)
                    bytes[i] = (byte)Convert.ToInt32(line.Substring((i * 2) + 1, 2), 16);
                byte[] data = new byte[bytes[0]];
                int addr = (bytes[1] << 8) | (bytes[2]);
                byte type = bytes[3];
                Array.Copy(bytes, 4, data, 0, data.Length);
                // All bytes of the line, including its trailing checksum byte, must sum to zero
                // modulo 256; for ":00000001FF" the sum is 0x100, which masks to 0.
                int checksum = 0;
                foreach (byte b in bytes)
                    checksum = (checksum + b) & 0xFF;
                if (!ignoreChecksums && checksum != 0x00)
                    throw new FileLoadException("Invalid checksum for line: " + line);
                // Record types other than 0x00, 0x01 and 0x02 fall through and are ignored, and
                // type 0x01 ends only this switch, so any lines after it are still read.
                switch (type)
                {
                    case 0x00:
                        int first;
                        // Apps treat the base as a linear offset; other files use segment
                        // addressing (base << 4) + addr.
                        if (isApp)
                            first = baseaddr + addr;
                        else
                            first = (baseaddr << 4) + (addr);
                        // Dictionary.Add throws if two data records cover the same address.
                        for (int i = 0; i < data.Length; i++)
                            fileMem.Add(first + i, data[i]);
                        break;
                    case 0x01: // End of file
                        break;
                    case 0x02: // Extended segment address
                        // For apps the second data byte selects a 0x4000-byte block, so a value of
                        // 2 gives base 0x8000, which is added directly to each record's address.
                        if (isApp)
                            baseaddr = data[1] * (0x400 * 0x10);
                        else
                            baseaddr = (data[0] << 8) | (data[1]);
                        break;
                }
            }
            hexFileReader.Close();
            // Min throws on an empty map, so a body without data records cannot be loaded; gaps
            // between records are filled with 0xFF.
            int minAddress = fileMem.Keys.Min();
            int maxAddress = fileMem.Keys.Max();
            output.Data = new byte[maxAddress - minAddress + 1];
            for (int i = 0; i < output.Data.Length; i++)
                output.Data[i] = 0xFF;
            foreach (KeyValuePair<int, byte> pair in fileMem)
                output.Data[pair.Key - minAddress] = pair.Value;
            return output;
        }

        public byte[] GetSaveData()
        {
            MemoryStream output = new MemoryStream();
            output.Write(Encoding.ASCII.GetBytes(Header), 0, Header.Length);
            byte[] revisionBytes = new byte[2];
            revisionBytes[0] = (byte)(Revision & 0xFF);
            revisionBytes[1] = (byte)((Revision >> 8) & 0xFF);
            output.Write(revisionBytes, 0, revisionBytes.Length);
            output.Write(new byte[] { (byte)ObjectType }, 0, 1);
            output.Write(DateTime, 0, DateTime.Length);
            output.Write(new byte[] { (byte)Unknown1 }, 0, 1);
            // The name is written as a length byte plus up to 31 characters in a 32-byte field,
            // matching Load. The later seek to 74 zero-fills the bytes between the data type and
            // the size field.
            byte[] nameBytes = new byte[32];
            nameBytes[0] = (byte)Name.Length;
            Encoding.ASCII.GetBytes(Name, 0, Name.Length, nameBytes, 1);
            output.Write(nameBytes, 0, nameBytes.Length);
            output.Write(new byte[] { DeviceType }, 0, 1);
            output.Write(new byte[] { DataType }, 0, 1);
            StringWriter writer = new StringWriter();
            for (int addr = 0; addr < Data.Length; )
            {
                // At every 0x10000-byte boundary of Data an extended segment record is emitted
                // with addr >> 4. Offset 0x10000 therefore writes segment 0x1000, which the
                // non-app branch of Load turns back into 0x10000.
                if ((addr & 0xFFFF) == 0)
                {
                    int high = addr >> 4;
                    writer.WriteLine(_GetIntelHexLine(0x00, 0x02, new byte[] { (byte)((high >> 8) & 0xFF), (byte)(high & 0xFF), }));
                }
                byte[] buffer = new byte[Math.Min(16, Data.Length - addr)];
                Array.Copy(Data, addr, buffer, 0, buffer.Length);
                writer.WriteLine(_GetIntelHexLine(addr & 0xFFFF, 0x00, buffer));
                addr += buffer.Length;
            }
            writer.WriteLine(_GetIntelHexLine(0x00, 0x01, null));
            string hexData = writer.ToString();
            output.Seek(74, SeekOrigin.Begin);
            byte[] hexDataSizeBytes = new byte[4];
            hexDataSizeBytes[0] = (byte)((hexData.Length & 0xFF));
            hexDataSizeBytes[1] = (byte)((hexData.Length >> 8) & 0xFF);
            hexDataSizeBytes[2] = (byte)((hexData.Length >> 16) & 0xFF);
            hexDataSizeBytes[3] = (byte)((hexData.Length >> 24) & 0xFF);
            output.Write(hexDataSizeBytes, 0, hexDataSizeBytes.Length);
            byte[] hexDataBytes = Encoding.ASCII.GetBytes(hexData);
            output.Write(hexDataBytes, 0, hexDataBytes.Length);
            return output.ToArray();
        }
        private string _GetIntelHexLine(int address, byte type, byte[] data)
        {
            string line = ":";
            int length = data != null ? data.Length : 0;
            int checksum = length + (address & 0xFF) + ((address >> 8) & 0xFF) + type;
            line += length.ToString("X02");
            line += address.ToString("X04");
            line += type.ToString("X02");
            if (data != null)
                foreach (byte b in data)
                {
                    line += b.ToString("X02");
                    checksum += b;
                }
            // The checksum byte is the two's complement of the byte sum, so the end record, which
            // has no data, sums to 1 and gets 0xFF.
            line += ((~checksum + 1) & 0xFF).ToString("X02");
            return line;
        }
    }
}
