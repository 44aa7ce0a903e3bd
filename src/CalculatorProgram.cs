/*
 * Reads a single-variable calculator file, choosing one of two fixed layouts from the 8-character
 * signature at its start. It pulls out the data type ID, the variable name and the data bytes,
 * which UserImageRecord.LoadFromFile uses to build a ProgramRecord. Both layouts store a 16-bit
 * little-endian additive checksum after the data, which is checked unless ignoreChecksums is set.
 * A mismatch or an unrecognized signature throws InvalidOperationException.
 */
using System;
using System.IO;
using System.Text;

namespace SetCBLUserImage
{
    public class CalculatorProgram
    {
        // General
        public enum CalculatorType { TI73, TI82, TI83, TI83Plus, TI86, TI89, TI92, TI92Plus }
        public CalculatorType Type { get; private set; }
        public byte DataTypeID { get; private set; }
        public string Name { get; private set; }
        public byte[] Data { get; private set; }

        // Private constructor
        private CalculatorProgram()
        {
        }

        // Static methods
        public static CalculatorProgram Load(string fileName, bool ignoreChecksums)
        {
            CalculatorProgram output = new CalculatorProgram();
            using FileStream input = new FileStream(fileName, FileMode.Open);
            byte[] headerBytes = new byte[8];
            input.Read(headerBytes, 0, headerBytes.Length);
            // The signature must match one of the eight strings exactly, including the asterisks;
            // otherwise _GetCalculatorType throws.
            output.Type = _GetCalculatorType(Encoding.ASCII.GetString(headerBytes, 0, 8));
            switch (output.Type)
            {
                case CalculatorType.TI73:
                case CalculatorType.TI82:
                case CalculatorType.TI83:
                case CalculatorType.TI83Plus:
                case CalculatorType.TI86:
                    input.Seek(55, SeekOrigin.Begin);
                    byte[] extraSizeBytes = new byte[2];
                    input.Read(extraSizeBytes, 0, extraSizeBytes.Length);
                    byte[] mainDataSizeBytes = new byte[2];
                    input.Read(mainDataSizeBytes, 0, mainDataSizeBytes.Length);
                    output.DataTypeID = (byte)input.ReadByte();
                    // In this layout one extra byte sits between the data type ID and the name, so
                    // the name begins a byte later than in the other four types.
                    if (output.Type == CalculatorType.TI86)
                        input.ReadByte();
                    byte[] variableNameBytes = new byte[8];
                    input.Read(variableNameBytes, 0, variableNameBytes.Length);
                    output.Name = Encoding.ASCII.GetString(variableNameBytes).Trim('\0').Trim();
                    // The data is two bytes shorter than the 16-bit size field, so a size of
                    // 0x0010 gives 14 data bytes. They are read from offset 61 plus the 16-bit
                    // value at offset 55, for example from offset 74 when that value is 13.
                    output.Data = new byte[((mainDataSizeBytes[0]) | (mainDataSizeBytes[1] << 8)) - 2];
                    input.Seek(61 + (extraSizeBytes[0] | (extraSizeBytes[1] << 8)), SeekOrigin.Begin);
                    input.Read(output.Data, 0, output.Data.Length);
                    byte[] checksumBytes = new byte[2];
                    input.Read(checksumBytes, 0, checksumBytes.Length);
                    int checksum = checksumBytes[0] | (checksumBytes[1] << 8);
                    int computedChecksum = 0;
                    // The expected sum covers every byte from offset 55 up to the last two bytes
                    // of the file, added modulo 0x10000, while the stored checksum is the two
                    // bytes that follow the data.
                    input.Seek(55, SeekOrigin.Begin);
                    byte[] computeData = new byte[input.Length - 2 - 55];
                    input.Read(computeData, 0, computeData.Length);
                    foreach (byte b in computeData)
                        computedChecksum = (computedChecksum + b) & 0xFFFF;
                    if (!ignoreChecksums && checksum != computedChecksum)
                        throw new InvalidOperationException("Checksum is invalid");
                    break;
                case CalculatorType.TI89:
                case CalculatorType.TI92:
                case CalculatorType.TI92Plus:
                    input.Seek(64, SeekOrigin.Begin);
                    byte[] nameBytes = new byte[8];
                    input.Read(nameBytes, 0, nameBytes.Length);
                    output.Name = Encoding.ASCII.GetString(nameBytes).Trim('\0').Trim();
                    // The data type ID is the byte right after the 8-byte name, at offset 72.
                    output.DataTypeID = (byte)input.ReadByte();
                    byte[] dataSize = new byte[4];
                    input.Seek(76, SeekOrigin.Begin);
                    input.Read(dataSize, 0, dataSize.Length);
                    int dataLength = dataSize[0] | (dataSize[1] << 8) | (dataSize[2] << 16) | (dataSize[3] << 24);
                    dataLength -= 2; // Trim the checksum that's added to this field
                    // After the 4-byte size read, Position is 80, so the data length is the field
                    // minus 2 minus 82; a field of 100 gives 16 data bytes starting at offset 82.
                    output.Data = new byte[dataLength - (input.Position + 2)];
                    input.Seek(82, SeekOrigin.Begin);
                    input.Read(output.Data, 0, output.Data.Length);
                    byte[] checksum2 = new byte[2];
                    input.Read(checksum2, 0, checksum2.Length);
                    int checksum2Val = checksum2[0] | (checksum2[1] << 8);
                    int computed2Checksum = 0;
                    // Unlike the first layout, this sum covers only the data bytes.
                    foreach (byte b in output.Data)
                        computed2Checksum = (computed2Checksum + b) & 0xFFFF;
                    if (!ignoreChecksums && checksum2Val != computed2Checksum)
                        throw new InvalidOperationException("Checksum is invalid");
                    break;
                default:
                    throw new InvalidOperationException("Invalid type: " + output.Type.ToString());
            }
            input.Close();
            return output;
        }


        // Private methods
        private static CalculatorType _GetCalculatorType(string header)
        {
            // Matching is case-sensitive and exact, and an unrecognized 8-character header throws
            // instead of falling back to a default type.
            switch (header)
            {
                case "**TI73**": return CalculatorType.TI73;
                case "**TI82**": return CalculatorType.TI82;
                case "**TI83**": return CalculatorType.TI83;
                case "**TI83F*": return CalculatorType.TI83Plus;
                case "**TI86**": return CalculatorType.TI86;
                case "**TI89**": return CalculatorType.TI89;
                case "**TI92**": return CalculatorType.TI92;
                case "**TI92P*": return CalculatorType.TI92Plus;
                default: throw new InvalidOperationException("Invalid header: " + header);
            }
        }
    }
}
