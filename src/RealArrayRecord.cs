/*
 * Parses and rebuilds a user-image record that holds a comment and a list of single-precision
 * floats. The constructor reads a 28-byte ASCII comment, a four-byte little-endian count and four
 * bytes per value, and GetSaveData writes the same layout and passes it to _WrapSaveData for the
 * header. ToString returns the comment, which Startup compares along with Type when it replaces
 * records.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace SetCBLUserImage
{
    public class RealArrayRecord : UserImageRecord
    {
        public string Comment { get; private set; }
        public float[] Values { get; private set; }

        public RealArrayRecord(UInt16 marker, RecordType type, UInt16 unknown1, byte[] data)
            : base(marker, type, unknown1)
        {
            var comment = Encoding.ASCII.GetString(data, 0, 28);
            // Only NUL padding is trimmed, from both ends, so spaces in the comment survive,
            // unlike in the string-array record.
            Comment = comment.Trim(new char[] { '\x00' });

            // The count sits at 0x1C, right after the comment, and the values start at 0x20: a
            // count of 3 reads from 0x20, 0x24 and 0x28, so the body spans at least 0x2C bytes.
            var valueCount = data[0x1C] | (data[0x1D] << 8) | (data[0x1E] << 16) | (data[0x1F] << 24);
            Values = new float[valueCount];

            for (int ctr = 0; ctr < Values.Length; ctr++)
            {
                var chunk = new byte[4];
                Array.Copy(data, 0x20 + (ctr * 4), chunk, 0, chunk.Length);
                if (!BitConverter.IsLittleEndian)
                {
                    Array.Reverse(chunk);
                }
                Values[ctr] = BitConverter.ToSingle(chunk, 0);
            }
        }

        public override byte[] GetSaveData()
        {
            var ms = new MemoryStream();
            var comment = new byte[28];
            // The comment fills up to the whole 28-byte field; the rest of it stays zero.
            var bytes = Encoding.ASCII.GetBytes(Comment.Substring(0, Math.Min(28, Comment.Length)));
            Array.Copy(bytes, 0, comment, 0, bytes.Length);
            ms.Write(comment, 0, comment.Length);

            var lenBytes = new byte[4];
            lenBytes[0] = (byte)(Values.Length & 0xFF);
            lenBytes[1] = (byte)((Values.Length >> 8) & 0xFF);
            lenBytes[2] = (byte)((Values.Length >> 16) & 0xFF);
            lenBytes[3] = (byte)((Values.Length >> 24) & 0xFF);

            ms.Write(lenBytes, 0, lenBytes.Length);

            foreach (var value in Values)
            {
                var floatBytes = BitConverter.GetBytes(value);
                if (!BitConverter.IsLittleEndian)
                {
                    Array.Reverse(floatBytes);
                }
                ms.Write(floatBytes, 0, floatBytes.Length);
            }

            return _WrapSaveData(ms.ToArray());
        }

        public override string ToString()
        {
            return Comment;
        }
    }
}
