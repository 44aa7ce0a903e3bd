/*
 * Splits an Intel hex file's data into user-image records and keeps that data in step with the
 * editable Files list. The constructor walks the bytes one record at a time. After that, any
 * change to Files rebuilds the file's data from each record's GetSaveData output, in list order,
 * so this class's GetSaveData returns the edited image.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace SetCBLUserImage
{
    public class UserImage
    {
        private IntelHexFile _file;

        public BindingList<UserImageRecord> Files { get; private set; }

        public byte[] Data
        {
            get
            {
                return _file.Data;
            }
        }

        public UserImage(IntelHexFile file, bool ignoreChecksums)
        {
            _file = file;

            Files = new BindingList<UserImageRecord>();
            // Events stay off while parsing, because a rebuild on each Add would replace
            // _file.Data, the buffer being walked, with only the records read so far.
            Files.RaiseListChangedEvents = false;
            Files.ListChanged += Files_ListChanged;

            var current = 0;
            while (current < _file.Data.Length)
            {
                // The 12-byte header holds little-endian fields: the marker, type, size, a
                // four-byte checksum and unknown1. Any marker other than 0x37AE stops loading.
                var marker = (UInt16)((_file.Data[current + 1] << 8) | (_file.Data[current + 0]));
                if (marker == 0x37AE)
                {
                    var unknown1 = (UInt16)((_file.Data[current + 11] << 8) | (_file.Data[current + 10]));
                    var type = (UserImageRecord.RecordType)((_file.Data[current + 3] << 8) | (_file.Data[current + 2]));
                    var size = (UInt16)((_file.Data[current + 5] << 8) | (_file.Data[current + 4]));
                    var checksum = (ulong)(_file.Data[current + 6] | (_file.Data[current + 7] << 8) | (_file.Data[current + 8] << 16) | (_file.Data[current + 9] << 24)) & 0xFFFFFFFF;
                    // A size field of 20 gives (20 - 6) * 2 = 28 data bytes, and the next record
                    // then starts 28 + 12 = 40 bytes on, which is twice the field.
                    size = (UInt16)((size - 6) * 2);

                    var dataBuffer = new byte[size];
                    Array.Copy(_file.Data, current + 12, dataBuffer, 0, dataBuffer.Length);

                    // When checksums are ignored, Parse receives null in place of the header
                    // checksum.
                    if (ignoreChecksums)
                    {
                        Files.Add(UserImageRecord.Parse(marker, type, unknown1, dataBuffer, null));
                    }
                    else
                    {
                        Files.Add(UserImageRecord.Parse(marker, type, unknown1, dataBuffer, checksum));
                    }
                    current += (size + 12);
                }
                else
                {
                    throw new FileLoadException("Invalid user record found: " + marker.ToString("X04"));
                }
            }
            Files.RaiseListChangedEvents = true;
        }

        public byte[] GetSaveData()
        {
            return _file.GetSaveData();
        }

        void Files_ListChanged(object sender, ListChangedEventArgs e)
        {
            _RefreshData();
        }

        private void _RefreshData()
        {
            var ms = new MemoryStream();

            foreach (var record in Files)
            {
                var recordData = record.GetSaveData();
                ms.Write(recordData, 0, recordData.Length);
            }
            _file.Data = ms.ToArray();
        }
    }
}
