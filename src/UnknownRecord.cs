using System;

namespace SetCBLUserImage
{
    public class UnknownRecord : UserImageRecord
    {
        public byte[] Data { get; set; }

        public UnknownRecord(UInt16 marker, RecordType type, UInt16 unknown1, byte[] data)
            : base(marker, type, unknown1)
        {
            // Raw bytes are kept so a record of an unparsed type is written back unchanged.
            Data = data;
        }

        public override byte[] GetSaveData()
        {
            // Wrapped like the typed records, so the header is rebuilt from Marker, Type and
            // Unknown1.
            return _WrapSaveData(Data);
        }
    }
}
