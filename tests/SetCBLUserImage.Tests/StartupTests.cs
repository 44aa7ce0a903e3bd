/*
 * Drives the program end to end by invoking its assembly entry point with command-line arguments,
 * capturing its console text and exit code, then reloading the written update with
 * CBL2OSUpdate.Load to check blocks and user-image records. Each test builds its inputs from
 * scratch in its own temporary folder. _WriteUpdate assembles an update of three TIFL blocks,
 * whose Intel hex comes from _Block, _HexData and _HexLine and whose user-image records come from
 * _Record and _ProgramRecord. _EightBitFile, _SixtyEightKFile and _AppFile write the calculator
 * files to add. _Describe turns records into one line of text, so their order and contents compare
 * as a single string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// The tests capture the console, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SetCBLUserImage.Tests
{
    /// <summary>
    /// Runs the program through its own start on small files written to a temporary folder.
    /// </summary>
    public class StartupTests : IDisposable
    {
        /// <summary>
        /// The OS block's payload, bytes 1 to 20, which is 20 bytes and so two hex lines of 16 and
        /// 4 bytes.
        /// </summary>
        private static readonly byte[] _OS = Enumerable.Range(1, 20).Select(t => (byte)t).ToArray();
        // The fixture's string and real arrays as _Describe gives them.
        private const string _ArrayRecords = "NAMES OF THE TANK OPERATORS | TEMPERATURES OF TANK ONE";
        /// <summary>
        /// xunit builds a new instance for each test, so each test gets a fresh folder and files
        /// such as in.c2u never leak between tests.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("cbl").FullName;
        /// <summary>
        /// Set by _Run from Environment.ExitCode after each run, so a test can check the run it
        /// just made.
        /// </summary>
        private int _exitCode;

        public void Dispose()
        {
            // Recursive, because some tests create subfolders.
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void Help_PrintsUsageAndWritesNoFile()
        {
            // --help comes last, yet the run still stops before writing the output named earlier.
            var output = _Run("--input=" + _WriteUpdate(), "--output=" + _Path("out.c2u"), "--help");

            Assert.Contains("--strip-files-for", output);
            Assert.False(File.Exists(_Path("out.c2u")));
        }

        [Fact]
        public void InputAndOutputAlone_WriteEveryBlockAndRecordBack()
        {
            var input = _WriteUpdate();

            Assert.Contains("Done.", _Run("--input=" + input, "--output=" + _Path("out.c2u")));

            // The fixture's hex is laid out as the program writes it, so nothing may change.
            Assert.Equal(File.ReadAllBytes(input), File.ReadAllBytes(_Path("out.c2u")));
            var update = CBL2OSUpdate.Load(_Path("out.c2u"));
            Assert.Equal(_OS, update.BaseCode.Data);
            Assert.Equal(_ArrayRecords + " | HELLO 73 05 DEADBE | MYAPP 73 00 0908070605", _Describe(update.UserImage.Files));
            Assert.Equal("ALPHA,BETA", string.Join(",", Assert.IsType<StringArrayRecord>(update.UserImage.Files[0]).Values));
            Assert.Equal(new[] { 1.5f, -2.25f, 100f }, Assert.IsType<RealArrayRecord>(update.UserImage.Files[1]).Values);
        }

        [Fact]
        public void ProgramFiles_BecomeRecordsAndReplaceOneOfTheSameName()
        {
            var files = new[]
            {
                _Write("HELLO.8xp", _EightBitFile("**TI83F*", 0x05, "HELLO", 1, 2, 3, 4)),
                _Write("GAME.86p", _EightBitFile("**TI86**", 0x12, "GAME", 5, 6)),
                _Write("NOTES.9xp", _SixtyEightKFile("**TI92P*", 0x0B, "NOTES", 7, 8, 9)),
            };

            // The file paths follow the options as bare arguments.
            _Run(new[] { "--input=" + _WriteUpdate(), "--output=" + _Path("out.c2u") }.Concat(files).ToArray());

            // The input's HELLO record is gone from its old place, and the new HELLO follows
            // MYAPP. A replaced record is removed and the new one appended, in the order the files
            // were given.
            Assert.Equal(_ArrayRecords + " | MYAPP 73 00 0908070605 | HELLO 73 05 01020304 | GAME 86 12 0506 | NOTES 88 0B 070809",
                _Describe(CBL2OSUpdate.Load(_Path("out.c2u")).UserImage.Files));
        }

        [Fact]
        public void FlashApplications_BecomeRecordsOfTheirPagesJoined()
        {
            // Two applications of two full pages take the image past 64 KB, so it is written with
            // a segment record.
            var pages = Enumerable.Range(0, 4).Select(page => Enumerable.Range(0, 0x4000).Select(i => (byte)(i * 7 + page)).ToArray()).ToArray();

            _Run("--input=" + _WriteUpdate(), "--output=" + _Path("out.c2u"), _Write("ONE.8xk", _AppFile("ONE", pages[0], pages[1])), _Write("TWO.8xk", _AppFile("TWO", pages[2], pages[3])));

            // Skip(1) drops MYAPP from the input, leaving the two added applications.
            var apps = CBL2OSUpdate.Load(_Path("out.c2u")).UserImage.Files.OfType<ApplicationRecord>().Skip(1).ToList();
            Assert.Equal("ONE 73, TWO 73", string.Join(", ", apps.Select(t => t.Name + " " + t.MachineID.ToString("X2"))));
            Assert.Equal(pages[0].Concat(pages[1]), apps[0].ApplicationData);
            Assert.Equal(pages[2].Concat(pages[3]), apps[1].ApplicationData);
        }

        [Fact]
        public void Folder_AddsEachFileAtItsTopAndWarnsOfOthers()
        {
            var folder = Directory.CreateDirectory(_Path("files")).FullName;
            _Write("files/WORLD.8xp", _EightBitFile("**TI83F*", 0x05, "WORLD", 1));
            _Write("files/README.txt", new byte[] { 1 });
            Directory.CreateDirectory(_Path("files/deep"));
            _Write("files/deep/DEEP.8xp", _EightBitFile("**TI83F*", 0x05, "DEEP", 1));

            // Only the folder is given; the expected records show that DEEP in the subfolder is
            // not read.
            var output = _Run("--input=" + _WriteUpdate(), "--output=" + _Path("out.c2u"), folder);

            Assert.Contains("WARNING: '" + Path.Combine(folder, "README.txt") + "' is not a valid calculator file.", output);
            Assert.Equal(_ArrayRecords + " | HELLO 73 05 DEADBE | MYAPP 73 00 0908070605 | WORLD 73 05 01",
                _Describe(CBL2OSUpdate.Load(_Path("out.c2u")).UserImage.Files));
        }

        [Fact]
        public void StripFilesFor_RemovesProgramsAndApplicationsOfThoseModelsOnly()
        {
            var input = _WriteUpdate(_ProgramRecord(0x98, "GONE", 1), _ProgramRecord(0x86, "KEPT", 1));

            // The expected result drops HELLO and MYAPP (machine 0x73) and GONE (0x98), but keeps
            // KEPT (0x86) and both arrays.
            var output = _Run("--input=" + input, "--output=" + _Path("out.c2u"), "--strip-files-for=83p,89,99");

            Assert.DoesNotContain("ERROR", output);
            Assert.Equal(_ArrayRecords + " | KEPT 86 05 01", _Describe(CBL2OSUpdate.Load(_Path("out.c2u")).UserImage.Files));
        }

        [Fact]
        public void ExcludeOs_LeavesTheOsBlockOut()
        {
            // _WriteUpdate has just written in.c2u, which the run below reads by path.
            var input = File.ReadAllBytes(_WriteUpdate());

            _Run("--input=" + _Path("in.c2u"), "--output=" + _Path("out.c2u"), "--exclude-os");

            // The OS block comes first in the input, so dropping exactly its bytes leaves the
            // expected output.
            Assert.Equal(input.Skip(_Block("OS", 0x23, _OS).Length), File.ReadAllBytes(_Path("out.c2u")));
        }

        [Fact]
        public void CalculatorFileWithBadChecksum_IsRefusedUnlessIgnored()
        {
            var file = _EightBitFile("**TI83F*", 0x05, "BAD", 1, 2);
            // Flips the high byte of the trailing little-endian checksum.
            file[^1] ^= 0xFF;

            var update = _RunRefusedThenIgnored("--input=" + _WriteUpdate(), _Write("BAD.8xp", file));

            Assert.Equal("BAD", update.UserImage.Files.Last().ToString());
        }

        [Fact]
        public void UserImageRecordWithBadChecksum_IsRefusedUnlessIgnored()
        {
            var record = _ProgramRecord(0x86, "BAD");
            // The payload is 1+1+2+3+2+2 = 11 bytes, padded to 12, so this flips the zero pad
            // byte. The pad byte is covered by the CRC but by no field.
            record[^1] ^= 0xFF;

            var update = _RunRefusedThenIgnored("--input=" + _WriteUpdate(record));

            Assert.Equal("BAD", update.UserImage.Files.Last().ToString());
        }

        [Fact]
        public void IntelHexLineWithBadChecksum_IsRefusedUnlessIgnored()
        {
            var input = File.ReadAllBytes(_WriteUpdate());
            // The first data byte of the OS block, "01", becomes "11" under an unchanged checksum.
            input[78 + _HexLine(0, 0x02, 0, 0).Length + 9] = (byte)'1';

            var update = _RunRefusedThenIgnored("--input=" + _Write("in.c2u", input));

            Assert.Equal(0x11, update.BaseCode.Data[0]);
        }

        [Fact]
        public void MissingInputOrOutput_PrintsUsageAndError()
        {
            var noInput = _Run("--output=" + _Path("out.c2u"));
            // The first run's exit code is checked before the second run overwrites it.
            Assert.Equal(-1, _exitCode);
            var noOutput = _Run("--input=" + _WriteUpdate());
            Assert.Equal(-1, _exitCode);

            Assert.Contains("--strip-files-for", noInput);
            Assert.Contains("ERROR: System.ArgumentException: Input file name not specified", noInput);
            Assert.Contains("ERROR: System.ArgumentException: Output file name not specified", noOutput);
        }

        [Fact]
        public void ProgramAddedAgainToTheProgramsOwnOutput_ReplacesItsRecord()
        {
            _Run("--input=" + _WriteUpdate(), "--output=" + _Path("one.c2u"), _Write("HELLO.8xp", _EightBitFile("**TI83F*", 0x05, "HELLO", 1)));
            // The input here is the program's own output, so the replaced record is one the
            // program wrote itself.
            _Run("--input=" + _Path("one.c2u"), "--output=" + _Path("two.c2u"), _Write("HELLO.8xp", _EightBitFile("**TI83F*", 0x05, "HELLO", 2)));

            var hello = CBL2OSUpdate.Load(_Path("two.c2u")).UserImage.Files.OfType<ProgramRecord>().Where(t => t.Name == "HELLO");
            Assert.Equal(new byte[] { 2 }, Assert.Single(hello).ProgramData);
        }

        [Fact]
        public void RecordOfUnknownType_IsWrittenBackWithItsHeader()
        {
            var input = _WriteUpdate(_Record(0x1234, new byte[] { 1, 2, 3, 4 }));

            _Run("--input=" + input, "--output=" + _Path("out.c2u"), _Write("WORLD.8xp", _EightBitFile("**TI83F*", 0x05, "WORLD", 1)));

            var files = CBL2OSUpdate.Load(_Path("out.c2u")).UserImage.Files;
            // Index 4 follows the strings, reals, HELLO and MYAPP records; the added WORLD goes
            // after it, at 5.
            var unknown = Assert.IsType<UnknownRecord>(files[4]);
            Assert.Equal((UserImageRecord.RecordType)0x1234, unknown.Type);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, unknown.Data);
            Assert.Equal("WORLD", files[5].ToString());
        }

        // Running the program

        private string _Run(params string[] args)
        {
            // Saved so it can be restored, since the entry point writes through Console.
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // The string array is wrapped in an object array, because Invoke spreads that
                // array over the method's parameters.
                typeof(CBL2OSUpdate).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // In finally, so a throwing run doesn't leave later tests writing into this
                // StringWriter.
                Console.SetOut(console);
            }
            _exitCode = Environment.ExitCode;
            // Reset, because the variable is process-wide and a failing run would otherwise leave
            // -1 for the next run.
            Environment.ExitCode = 0;
            return output.ToString();
        }

        private CBL2OSUpdate _RunRefusedThenIgnored(params string[] args)
        {
            // The output option is added after the other arguments, so every case shares one
            // output path.
            var output = _Run(args.Append("--output=" + _Path("out.c2u")).ToArray());
            Assert.Contains("ERROR: ", output);
            Assert.Equal(-1, _exitCode);
            // The refused run must leave no partial output behind.
            Assert.False(File.Exists(_Path("out.c2u")));

            // The same arguments plus --ignore-checksums must now succeed.
            _Run(args.Append("--output=" + _Path("out.c2u")).Append("--ignore-checksums").ToArray());
            Assert.Equal(0, _exitCode);
            return CBL2OSUpdate.Load(_Path("out.c2u"), true);
        }

        /// <summary>
        /// The records as text, compared ordinally: xunit's comparison of objects is culture-aware
        /// and overlooks control characters in a name.
        /// </summary>
        private static string _Describe(IEnumerable<UserImageRecord> records)
        {
            // Hex dumps of the data show stray or padding bytes that a plain ToString would hide.
            return string.Join(" | ", records.Select(record => record switch
            {
                ProgramRecord t => $"{t.Name} {t.MachineID:X2} {t.DataTypeID:X2} {Convert.ToHexString(t.ProgramData)}",
                ApplicationRecord t => $"{t.Name} {t.MachineID:X2} {t.DataTypeID:X2} {Convert.ToHexString(t.ApplicationData)}",
                _ => record.ToString(),
            }));
        }

        // Writing input files in the formats the program reads

        private string _Path(string name)
        {
            return Path.Combine(_folder, name);
        }

        private string _Write(string name, byte[] bytes)
        {
            File.WriteAllBytes(_Path(name), bytes);
            // The full path is returned for use directly as a program argument.
            return _Path(name);
        }

        /// <summary>
        /// in.c2u: an OS block, one other block and a user image of a string array, a real array,
        /// a program, an application and the given records.
        /// </summary>
        private string _WriteUpdate(params byte[][] records)
        {
            // Both arrays' comments run past 20 characters, into the last bytes of their field.
            var strings = _Bytes(w =>
            {
                // 27 characters in a 28-byte field, zero-filled after the text; the count that
                // follows is a 4-byte int.
                w.Write(_Field("NAMES OF THE TANK OPERATORS", 28));
                w.Write(2);
                w.Write(_Field("ALPHA", 20));
                w.Write(_Field("BETA", 20));
            });
            var reals = _Bytes(w =>
            {
                w.Write(_Field("TEMPERATURES OF TANK ONE", 28));
                w.Write(3);
                // BinaryWriter writes each float as 4 little-endian bytes.
                w.Write(1.5f);
                w.Write(-2.25f);
                w.Write(100f);
            });
            var app = _Bytes(w =>
            {
                w.Write((byte)0x73);
                w.Write((byte)0);
                // Padded with spaces, yet _Describe expects "MYAPP", so the loaded name has lost
                // the spaces.
                w.Write(_Field("MYAPP   ", 8));
                w.Write(5);
                w.Write(new byte[] { 9, 8, 7, 6, 5 });
            });
            // Record types: 0x7777 string array, 0x8888 real array, 0x9999 program, 0xBBBB
            // application. Extra records go after these four, then all are flattened into one byte
            // stream.
            var image = new[] { _Record(0x7777, strings), _Record(0x8888, reals), _ProgramRecord(0x73, "HELLO", 0xDE, 0xAD, 0xBE), _Record(0xBBBB, app) }
                .Concat(records).SelectMany(t => t).ToArray();
            // Every call writes in.c2u, replacing any earlier one.
            return _Write("in.c2u", _Block("OS", 0x23, _OS).Concat(_Block("BOOT", 0x24, new byte[] { 0xAA, 0x55 })).Concat(_Block("USER", 0x29, image)).ToArray());
        }

        /// <summary>
        /// An 8-bit program record: machine ID, type, name length and name, the size plus 2, the
        /// size and the data.
        /// </summary>
        private static byte[] _ProgramRecord(byte machineID, string name, params byte[] data)
        {
            // For example, "GONE" with data {1} is 1+1+2+4+2+2+1 = 13 bytes, which _Record pads to
            // 14.
            return _Record(0x9999, _Bytes(w =>
            {
                w.Write(machineID);
                w.Write((byte)0x05);
                w.Write((ushort)name.Length);
                w.Write(Encoding.ASCII.GetBytes(name));
                w.Write((ushort)(data.Length + 2));
                w.Write((ushort)data.Length);
                w.Write(data);
            }));
        }

        /// <summary>
        /// A user-image record: marker, type, length in words with the 6 header words, the CRC-32
        /// of the words fed high byte first, Unknown1, then the payload padded to even.
        /// </summary>
        private static byte[] _Record(ushort type, byte[] payload)
        {
            // Pads to even with payload.Length % 2 zero bytes, because both the CRC and the length
            // field work in 16-bit words.
            payload = payload.Concat(new byte[payload.Length % 2]).ToArray();
            // MSB-first CRC-32 with polynomial 0x04C11DB7, starting from all ones.
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < payload.Length; i++)
            {
                // i ^ 1 swaps each byte pair: bytes 0x12,0x34 form the little-endian word 0x3412,
                // so 0x34 is fed first, then 0x12.
                crc ^= (uint)payload[i ^ 1] << 24;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
            }
            return _Bytes(w =>
            {
                w.Write((ushort)0x37AE);
                w.Write(type);
                // Six header words: marker, type, this length, two CRC words and Unknown1. For
                // example, a 14-byte payload gives 7 + 6 = 13.
                w.Write((ushort)(payload.Length / 2 + 6));
                // The final complement completes the CRC; the uint is written as 4 little-endian
                // bytes.
                w.Write(~crc);
                w.Write((ushort)0xB4BD);
                w.Write(payload);
            });
        }

        /// <summary>
        /// An 8-bit variable file: from offset 55 the header length, data size, type, (on the 86 a
        /// name length,) name, data size again, the data's own size and the data; then the sum
        /// of everything from 55.
        /// </summary>
        private static byte[] _EightBitFile(string signature, byte type, string name, params byte[] data)
        {
            var is86 = signature == "**TI86**";
            var body = _Bytes(w =>
            {
                // 11 counts the size, type and 8-byte name fields that follow; 12 adds the 86's
                // name-length byte.
                w.Write((ushort)(is86 ? 12 : 11));
                w.Write((ushort)(data.Length + 2));
                w.Write(type);
                if (is86)
                    w.Write((byte)name.Length);
                w.Write(_Field(name, 8));
                w.Write((ushort)(data.Length + 2));
                w.Write((ushort)data.Length);
                w.Write(data);
            });
            // The sum is truncated to 16 bits and appended little-endian.
            return _Field(signature, 55).Concat(body).Concat(BitConverter.GetBytes((ushort)body.Sum(t => t))).ToArray();
        }

        /// <summary>
        /// A 68k variable file: name at 64, type at 72, the file size at 76, the data from 82,
        /// then the sum of the data.
        /// </summary>
        private static byte[] _SixtyEightKFile(string signature, byte type, string name, params byte[] data)
        {
            // The signature field ends at 64, the name at 72, and the type plus 3 zero bytes end
            // at 76. The size int and 2 zero bytes put the data at 82. The size 84 + n counts the
            // 2 checksum bytes too, e.g. 87 for NOTES.
            var file = _Field(signature, 64).Concat(_Field(name, 8)).Append(type).Concat(new byte[3])
                .Concat(BitConverter.GetBytes(84 + data.Length)).Concat(new byte[2]).Concat(data).ToArray();
            // Unlike _EightBitFile, only the data bytes are summed.
            return file.Concat(BitConverter.GetBytes((ushort)data.Sum(t => t))).ToArray();
        }

        /// <summary>
        /// A TIFL block laid out as the program writes one: a segment record, 16-byte data records
        /// and an end record.
        /// </summary>
        private static byte[] _Block(string name, byte dataType, byte[] data)
        {
            // A segment record of 0000, the data lines from address 0, and an end record; device
            // type 0 marks no calculator.
            return _Tifl(name, 0, dataType, _HexLine(0, 0x02, 0, 0) + _HexData(data, 0) + _HexLine(0, 0x01));
        }

        /// <summary>
        /// A Flash application: each page at 0x4000 behind a segment record that gives its number.
        /// </summary>
        private static byte[] _AppFile(string name, params byte[][] pages)
        {
            // Segment value i selects the page, and each page's lines run from 0x4000 to 0x7FF0.
            var hex = string.Concat(pages.Select((t, i) => _HexLine(0, 0x02, 0, (byte)i) + _HexData(t, 0x4000)));
            return _Tifl(name, 0x73, 0x24, hex + _HexLine(0, 0x01));
        }

        private static byte[] _Tifl(string name, byte deviceType, byte dataType, string hex)
        {
            var header = _Field("**TIFL**", 78);
            // Filled with non-zero values, so a round trip shows they are carried through.
            for (int i = 8; i < 16; i++)
                header[i] = (byte)i; // revision, object type, date, unknown byte
            header[16] = (byte)name.Length;
            Encoding.ASCII.GetBytes(name).CopyTo(header, 17);
            header[48] = deviceType;
            header[49] = dataType;
            // The length is in ASCII characters, line endings included, so it differs between CRLF
            // and LF platforms.
            BitConverter.GetBytes(hex.Length).CopyTo(header, 74);
            return header.Concat(Encoding.ASCII.GetBytes(hex)).ToArray();
        }

        private static string _HexData(byte[] data, int address)
        {
            // Chunk leaves a short last line, e.g. 20 bytes give 16 bytes at 0x0000 and 4 at
            // 0x0010.
            return string.Concat(data.Chunk(16).Select((t, i) => _HexLine(address + i * 16, 0x00, t)));
        }

        private static string _HexLine(int address, byte type, params byte[] data)
        {
            // The byte casts keep only the low 16 bits of the address, so pages above 0xFFFF need
            // segment records.
            var bytes = new[] { (byte)data.Length, (byte)(address >> 8), (byte)address, type }.Concat(data).ToArray();
            // The checksum is the low byte of the negated sum. For example, the end record [00 00
            // 00 01] sums to 1 and gives ":00000001FF".
            return ":" + Convert.ToHexString(bytes) + ((byte)-bytes.Sum(t => t)).ToString("X2") + Environment.NewLine;
        }

        private static byte[] _Field(string text, int length)
        {
            var field = new byte[length];
            // Text longer than the field makes CopyTo throw, so every field must fit.
            Encoding.ASCII.GetBytes(text).CopyTo(field, 0);
            return field;
        }

        private static byte[] _Bytes(Action<BinaryWriter> write)
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
                write(writer);
            // Disposing the writer closes the stream, but MemoryStream.ToArray still works after
            // close, and the dispose flushes first.
            return stream.ToArray();
        }
    }
}
