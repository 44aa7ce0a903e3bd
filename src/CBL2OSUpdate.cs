/*
 * Reads a file made of back-to-back "**TIFL**" containers, keeping the one with data type 0x29 as
 * the user image and the rest in load order. Save writes the containers back with the user image
 * last. Load relies on IntelHexFile.Load leaving the stream just past each container, so the loop
 * can read the next one.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SetCBLUserImage
{
    public class CBL2OSUpdate
    {
        List<IntelHexFile> _hexFiles;
        public IntelHexFile BaseCode
        {
            get
            {
                // Returns the first loaded container with data type 0x23, the same type Save
                // leaves out when excludeOS is true, or null if there is none.
                return _hexFiles.Where(t => t.DataType == 0x23).FirstOrDefault();
            }
        }
        public UserImage UserImage { get; private set; }
        private CBL2OSUpdate() { _hexFiles = new List<IntelHexFile>(); }
        public static CBL2OSUpdate Load(string fileName)
        {
            return Load(fileName, false);
        }
        public static CBL2OSUpdate Load(string fileName, bool ignoreChecksums)
        {
            CBL2OSUpdate output = new CBL2OSUpdate();
            using FileStream input = new FileStream(fileName, FileMode.Open);
            while (input.Position < input.Length)
            {
                IntelHexFile hexFile = IntelHexFile.Load(input, false, ignoreChecksums);
                switch (hexFile.DataType)
                {
                    case 0x29: // User Image
                        // If more than one type-0x29 container appears, the last one replaces the
                        // earlier UserImage; if there is none, UserImage stays null.
                        output.UserImage = new UserImage(hexFile, ignoreChecksums);
                        break;
                    default: // Everything else
                        output._hexFiles.Add(hexFile);
                        break;

                }
            }
            input.Close();
            return output;
        }
        public void Save(string fileName)
        {
            Save(fileName, false);
        }
        public void Save(string fileName, bool excludeOS)
        {
            using FileStream output = new FileStream(fileName, FileMode.Create);
            foreach (IntelHexFile file in _hexFiles)
                if (!excludeOS || file.DataType != 0x23)
                {
                    byte[] bytes = file.GetSaveData();
                    output.Write(bytes, 0, bytes.Length);
                }
            byte[] userImageBytes = UserImage.GetSaveData();
            output.Write(userImageBytes, 0, userImageBytes.Length);
            output.Close();
        }
    }
}
