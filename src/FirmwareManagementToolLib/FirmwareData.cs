/*
 * Reads an Intel HEX file into one flat byte array and keeps a fixed header at the start of that
 * array. Load turns the data records into chunks keyed by address. It then lays them into an array
 * that runs from the lowest address to the highest end, with 0xFF in any gap. The tagging
 * constructor then writes identifier, version and flags into that array, and the reading
 * constructor parses them back; neither touches the signature field. GetImageInformation reports
 * the header and the load results as "Name: value" text or as XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace FirmwareManagementToolLib
{
    /// <summary>
    /// An Intel HEX image. Its first bytes are the header: identifier (32 ASCII bytes), version (32),
    /// additional flags (4) and the ECDSA signature (64).
    /// </summary>
    public class FirmwareData
    {
        /// <summary>
        /// The header offsets are: identifier 0–31, version 32–63, flags 64–67 and signature
        /// 68–131, so HeaderSize is 132.
        /// </summary>
        private const int TextSize = 32;
        private const int VersionOffset = TextSize;
        private const int FlagsOffset = 2 * TextSize;
        internal const int SignatureOffset = FlagsOffset + 4;
        internal const int SignatureSize = 64;
        private const int HeaderSize = SignatureOffset + SignatureSize;

        public string ImagePath { get; private set; }
        public uint StartAddress { get; private set; }
        public byte[] Image { get; private set; }
        public string Identifier { get; private set; }
        public string Version { get; private set; }
        public FirmwareTypeEnum FirmwareType { get; private set; }
        public byte[] AdditionalFlags { get; private set; }

        public bool SignImage { get; set; }
        public bool CreateHex { get; set; }
        public bool CreateBinary { get; set; }
        public bool CreateTxtXml { get; set; }
        public bool CreateMvfw { get; set; }
        public bool MergeHex { get; set; }
        public bool CreateComposite { get; set; }
        public bool CreatePackage { get; set; }

        /// <summary>
        /// Loads the image and writes identifier, version and flags into its header.
        /// </summary>
        public FirmwareData(string imagePath, string identifier, string version, FirmwareTypeEnum firmwareType,
            byte[] additionalFlags)
        {
            Load(imagePath);
            if (Image.Length < HeaderSize)
            {
                // A short image is padded with 0xFF up to 132 bytes, so the header writes below
                // stay in bounds.
                Image = Image.Concat(Enumerable.Repeat((byte)0xFF, HeaderSize - Image.Length)).ToArray();
            }
            Identifier = identifier;
            Version = version;
            // Unlike the reading constructor, this one takes the type from the caller and does not
            // derive it from the version text.
            FirmwareType = firmwareType;
            AdditionalFlags = additionalFlags;
            WriteText(identifier, 0);
            WriteText(version, VersionOffset);
            // Exactly four bytes are copied, so additionalFlags must hold at least four, or
            // Array.Copy throws.
            Array.Copy(additionalFlags, 0, Image, FlagsOffset, SignatureOffset - FlagsOffset);
        }

        /// <summary>
        /// Loads the image; with readHeader, identifier, version and flags come from its header.
        /// An image without a readable header is of type Unknown.
        /// </summary>
        public FirmwareData(string imagePath, bool readHeader)
        {
            Load(imagePath);
            FirmwareType = FirmwareTypeEnum.Unknown;
            // With readHeader false, or an image shorter than 132 bytes, Identifier, Version and
            // AdditionalFlags stay null and the type stays Unknown.
            if (readHeader && Image.Length >= HeaderSize)
            {
                Identifier = ReadText(0);
                Version = ReadText(VersionOffset);
                AdditionalFlags = Image.Skip(FlagsOffset).Take(SignatureOffset - FlagsOffset).ToArray();
                FirmwareType = FirmwareTypeName.GetFirmwareType(Version);
            }
        }

        /// <summary>
        /// Image, Identifier, Version, Type, AdditionalFlags, StartAddress, Size and Signature, as
        /// "Name: value" lines or as a FirmwareImage element.
        /// </summary>
        public string GetImageInformation(bool asXml)
        {
            // The order of this array sets the output order. Signature shows the 64 bytes at
            // offset 68 whether or not the image was signed.
            var fields = new (string Name, string Value)[]
            {
                ("Image", ImagePath),
                ("Identifier", Identifier),
                ("Version", Version),
                ("Type", FirmwareType.ToString()),
                ("AdditionalFlags", BitConverter.ToString(AdditionalFlags)),
                ("StartAddress", string.Format("0x{0:X8}", StartAddress)),
                ("Size", Image.Length.ToString()),
                ("Signature", BitConverter.ToString(Image.Skip(SignatureOffset).Take(SignatureSize).ToArray()))
            };
            if (asXml)
            {
                return new XElement("FirmwareImage", fields.Select(f => new XElement(f.Name, f.Value))).ToString();
            }
            return string.Join(Environment.NewLine, fields.Select(f => f.Name + ": " + f.Value));
        }

        private void Load(string imagePath)
        {
            ImagePath = imagePath;
            var records = new List<KeyValuePair<uint, byte[]>>();
            uint baseAddress = 0;
            foreach (string line in File.ReadLines(imagePath))
            {
                if (!line.StartsWith(":"))
                {
                    continue;
                }
                // Trim removes trailing whitespace before hex decoding. The decoded bytes are:
                // length, address high, address low, type, data, checksum.
                byte[] record = Convert.FromHexString(line.Trim().Substring(1));
                // Take(record[0]) keeps only the declared data length, which leaves the trailing
                // checksum byte out.
                byte[] data = record.Skip(4).Take(record[0]).ToArray();
                if (record[3] == 0)
                {
                    // For a data record, the 16-bit offset is added to the current base. For
                    // example, base 0x08000000 plus offset 0x0010 gives 0x08000010.
                    records.Add(new KeyValuePair<uint, byte[]>(baseAddress + (uint)(record[1] << 8 | record[2]), data));
                }
                else if (record[3] == 1)
                {
                    // An end-of-file record stops reading, so any lines after it are ignored.
                    break;
                }
                else if (record[3] == 2 || record[3] == 4)
                {
                    // Type 2 shifts its value left by 4 and type 4 by 16. For example, data 08 00
                    // in a type 4 record sets the base to 0x08000000. Every other record type
                    // leaves the base unchanged.
                    baseAddress = (uint)(data[0] << 8 | data[1]) << (record[3] == 2 ? 4 : 16);
                }
            }
            // A file with no data records leaves the list empty, and Min then throws.
            StartAddress = records.Min(r => r.Key);
            // The size runs from the lowest start to the highest end. For example, 16 bytes at
            // 0x08000000 and 16 at 0x08000020 give 48 bytes, with 0xFF in the 16 unwritten bytes
            // between.
            Image = Enumerable.Repeat((byte)0xFF, (int)(records.Max(r => r.Key + (uint)r.Value.Length) - StartAddress)).ToArray();
            foreach (var r in records)
            {
                // Records are copied in file order, so where two records cover the same address
                // the later one wins.
                r.Value.CopyTo(Image, r.Key - StartAddress);
            }
        }

        private void WriteText(string text, int offset)
        {
            byte[] bytes = new byte[TextSize];
            // Text longer than 32 ASCII bytes is cut. Shorter text is followed by zero bytes,
            // which ReadText treats as the end. A null text writes all zeros.
            Encoding.ASCII.GetBytes(text ?? "").Take(bytes.Length).ToArray().CopyTo(bytes, 0);
            bytes.CopyTo(Image, offset);
        }

        private string ReadText(int offset)
        {
            // Keeps only the text before the first zero byte; a full 32-byte text has no zero byte
            // and comes back whole.
            return Encoding.ASCII.GetString(Image, offset, TextSize).Split('\0')[0];
        }
    }
}
