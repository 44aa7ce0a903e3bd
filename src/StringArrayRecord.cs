/*
 * Parses and rebuilds a user-image record that holds a comment and a list of fixed-width text
 * values. The body is a 28-byte ASCII comment, a four-byte little-endian count at 0x1C, then 20
 * bytes per value from 0x20. GetSaveData writes this layout and passes it to _WrapSaveData.
 * ToString returns the comment, which Startup matches on.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace SetCBLUserImage
{
    public class StringArrayRecord : UserImageRecord
    {
        public string Comment { get; private set; }
        public string[] Values { get; private set; }

        public StringArrayRecord(UInt16 marker, RecordType type, UInt16 unknown1, byte[] data)
            : base(marker, type, unknown1)
        {
            var comment = Encoding.ASCII.GetString(data, 0, 28);
            // NUL padding is trimmed first and then whitespace, so a space-padded comment reads
            // back without its padding.
            Comment = comment.Trim(new char[] { '\x00' }).Trim();

            var valueCount = data[0x1C] | (data[0x1D] << 8) | (data[0x1E] << 16) | (data[0x1F] << 24);
            Values = new string[valueCount];

            for (int ctr = 0; ctr < Values.Length; ctr++)
            {
                // Value n occupies the 20 bytes at 0x20 + n*20, so value 2 spans 0x48 to 0x5B.
                Values[ctr] = Encoding.ASCII.GetString(data, 0x20 + (ctr * 20), 20).Trim(new char[] { '\x00' }).Trim();
            }
        }

        public override byte[] GetSaveData()
        {
            var ms = new MemoryStream();
            var comment = new byte[28];
            // The comment is cut to the 28-byte field and space-padded to at least 20 bytes; the
            // rest of the field stays zero.
            var bytes = Encoding.ASCII.GetBytes(Comment.Substring(0, Math.Min(28, Comment.Length)).PadRight(20, ' '));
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
                // Each value is cut to 20 characters and space-padded to keep the 20-byte stride.
                // 'ABC' is written as ABC plus 17 spaces and trims back to 'ABC' on load.
                var valueBytes = Encoding.ASCII.GetBytes(value.Substring(0, Math.Min(20, value.Length)).PadRight(20, ' '));
                ms.Write(valueBytes, 0, valueBytes.Length);
            }

            return _WrapSaveData(ms.ToArray());
        }

        public override string ToString()
        {
            return Comment;
        }
    }
}
