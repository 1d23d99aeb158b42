/*
 * Turns a list of loaded FirmwareData into signed images and output files. The per-format writers
 * filter the list by each image's switch and share WriteFiles, which names files through BaseName
 * and wraps its loop in Try. The merge, composite and package writers each build their own files.
 * HexBytes and AppendRecord turn images back into Intel HEX text, and WriteImage produces the
 * address-length-bytes block that both the composite and the mvfw outputs use. SignImages changes
 * Image in place, so it must run before the writers for their outputs to carry the signature.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace FirmwareManagementToolLib
{
    /// <summary>
    /// Signs images and writes their outputs. Each step handles only the images whose switch for it is
    /// on and returns false, never throws, when it cannot do its work. A null output folder is the
    /// current directory; a null output file name is the default base name Identifier_Version.
    /// </summary>
    public class FirmwareManagementToolLib
    {
        public string GetFirmwareManagementToolLibVersion()
        {
            return typeof(FirmwareManagementToolLib).Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// Signs each image with SHA-256 over the whole image, its signature field zeroed, and stores
        /// the ECDSA signature (r and s) in that field.
        /// </summary>
        public bool SignImages(List<FirmwareData> firmwareDatas, string certificateName)
        {
            X509Certificate2 certificate = SigningCertificates.GetSigningCertificate(certificateName);
            // When no matching valid certificate is found, the method returns false without
            // touching any image.
            return certificate != null && Try(() =>
            {
                using (ECDsa key = certificate.GetECDsaPrivateKey())
                {
                    foreach (var fw in firmwareDatas.Where(f => f.SignImage))
                    {
                        // Zeroing the field first makes the signed data independent of what the
                        // field held before. A verifier must zero the same 64 bytes at offset 68
                        // before checking.
                        Array.Clear(fw.Image, FirmwareData.SignatureOffset, FirmwareData.SignatureSize);
                        // SignData hashes the whole image with SHA-256 and returns r and s joined
                        // together, and that result is copied over the zeroed field.
                        key.SignData(fw.Image, HashAlgorithmName.SHA256).CopyTo(fw.Image, FirmwareData.SignatureOffset);
                    }
                }
            });
        }

        public bool WriteBinaryFiles(List<FirmwareData> firmwareDatas, string outputFolder, string outputFileName)
        {
            return WriteFiles(firmwareDatas.Where(f => f.CreateBinary), outputFolder, outputFileName, ".bin",
                fw => fw.Image);
        }

        public bool WriteHexFiles(List<FirmwareData> firmwareDatas, string outputFolder, string outputFileName)
        {
            return WriteFiles(firmwareDatas.Where(f => f.CreateHex), outputFolder, outputFileName, ".hex",
                fw => HexBytes(new[] { fw }));
        }

        public bool CreateInfoFiles(List<FirmwareData> firmwareDatas, string outputFolder, string outputFileName)
        {
            var images = firmwareDatas.Where(f => f.CreateTxtXml).ToList();
            // Because of the &&, no .xml file is attempted once writing a .txt file has failed;
            // any .txt files already written remain.
            return WriteFiles(images, outputFolder, outputFileName, ".txt", fw => InfoBytes(fw, false)) &&
                WriteFiles(images, outputFolder, outputFileName, ".xml", fw => InfoBytes(fw, true));
        }

        public bool CreateMvfwFiles(List<FirmwareData> firmwareDatas, string outputFolder, bool forceUpdate,
            bool allowDowngrade, int timeoutSeconds, bool eraseSettings, string outputFileName)
        {
            return WriteFiles(firmwareDatas.Where(f => f.CreateMvfw), outputFolder, outputFileName, ".mvfw",
                fw => MvfwBytes(fw, forceUpdate, allowDowngrade, timeoutSeconds, eraseSettings));
        }

        /// <summary>
        /// Writes merged.hex, every image at its own address; false, with nothing written, when two overlap.
        /// </summary>
        public bool MergeHexImages(List<FirmwareData> firmwareDatas, string outputFolder)
        {
            var images = firmwareDatas.Where(f => f.MergeHex).OrderBy(f => f.StartAddress).ToList();
            for (int i = 1; i < images.Count; i++)
            {
                // After sorting by start, each image must begin at or after the end of the
                // previous one. The long keeps start plus length from wrapping. For example, 256
                // bytes at 0x08000000 end at 0x08000100, so a next image at 0x08000080 fails the
                // check. An image starting exactly at the previous end passes.
                if (images[i].StartAddress < images[i - 1].StartAddress + (long)images[i - 1].Image.Length)
                {
                    return false;
                }
            }
            // HexBytes receives the sorted list, so the records come out in address order.
            return Try(() => File.WriteAllBytes(OutputPath(outputFolder, "merged.hex"), HexBytes(images)));
        }

        /// <summary>
        /// Writes composite.bin: each image in list order as start address, length and bytes.
        /// </summary>
        public bool WriteCompositeImage(List<FirmwareData> firmwareDatas, string outputFolder)
        {
            return Try(() =>
            {
                // File.Create truncates any earlier composite.bin; if no image is selected, an
                // empty file is still written.
                using (var writer = new BinaryWriter(File.Create(OutputPath(outputFolder, "composite.bin"))))
                {
                    foreach (var fw in firmwareDatas.Where(f => f.CreateComposite))
                    {
                        WriteImage(writer, fw);
                    }
                }
            });
        }

        /// <summary>
        /// Writes Identifier_Version.zip for each image, holding its bin, hex, txt, xml and mvfw files.
        /// </summary>
        public bool CreatePackages(List<FirmwareData> firmwareDatas, string outputFolder, bool forceUpdate,
            bool allowDowngrade, int timeoutSeconds, bool eraseSettings)
        {
            return Try(() =>
            {
                foreach (var fw in firmwareDatas.Where(f => f.CreatePackage))
                {
                    // Passing null forces the Identifier_Version name, so each image gets its own
                    // package.
                    string name = BaseName(fw, null);
                    using (var zip = new ZipArchive(File.Create(OutputPath(outputFolder, name + ".zip")), ZipArchiveMode.Create))
                    {
                        // Entries follow each image's own switches, in the order bin, hex, txt,
                        // xml, mvfw. An image with all of these switches off gives an empty
                        // archive.
                        AddEntry(zip, fw.CreateBinary, name + ".bin", fw.Image);
                        AddEntry(zip, fw.CreateHex, name + ".hex", HexBytes(new[] { fw }));
                        AddEntry(zip, fw.CreateTxtXml, name + ".txt", InfoBytes(fw, false));
                        AddEntry(zip, fw.CreateTxtXml, name + ".xml", InfoBytes(fw, true));
                        AddEntry(zip, fw.CreateMvfw, name + ".mvfw",
                            MvfwBytes(fw, forceUpdate, allowDowngrade, timeoutSeconds, eraseSettings));
                    }
                }
            });
        }

        /// <summary>
        /// Any exception becomes false. Work done before the exception, such as files already
        /// written, is kept.
        /// </summary>
        internal static bool Try(Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static string OutputPath(string outputFolder, string fileName)
        {
            // A null folder leaves a bare file name, which resolves against the current directory.
            return Path.Combine(outputFolder ?? "", fileName);
        }

        private static string BaseName(FirmwareData fw, string outputFileName)
        {
            // When an explicit name is given, every image in one call writes to the same path, so
            // only the last image's file is left.
            return outputFileName ?? fw.Identifier + "_" + fw.Version;
        }

        private static bool WriteFiles(IEnumerable<FirmwareData> firmwareDatas, string outputFolder,
            string outputFileName, string extension, Func<FirmwareData, byte[]> content)
        {
            return Try(() =>
            {
                foreach (var fw in firmwareDatas)
                {
                    File.WriteAllBytes(OutputPath(outputFolder, BaseName(fw, outputFileName) + extension), content(fw));
                }
            });
        }

        private static void AddEntry(ZipArchive zip, bool include, string name, byte[] content)
        {
            if (include)
            {
                using (Stream stream = zip.CreateEntry(name).Open())
                {
                    stream.Write(content, 0, content.Length);
                }
            }
        }

        private static byte[] InfoBytes(FirmwareData fw, bool asXml)
        {
            return Encoding.UTF8.GetBytes(fw.GetImageInformation(asXml));
        }

        // "MVFW", flags (1 force update, 2 allow downgrade, 4 erase settings), timeout, address, length, image.
        private static byte[] MvfwBytes(FirmwareData fw, bool forceUpdate, bool allowDowngrade, int timeoutSeconds,
            bool eraseSettings)
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(Encoding.ASCII.GetBytes("MVFW"));
                writer.Write((byte)((forceUpdate ? 1 : 0) | (allowDowngrade ? 2 : 0) | (eraseSettings ? 4 : 0)));
                // The timeout sits at offset 5, after the 4 magic bytes and the flag byte. A
                // negative value wraps, so -1 becomes 0xFFFFFFFF. WriteImage then puts the address
                // at offset 9, the length at 13 and the image at 17.
                writer.Write((uint)timeoutSeconds);
                WriteImage(writer, fw);
            }
            // ToArray is called after the writer has flushed and closed the stream; a closed
            // MemoryStream still returns its contents.
            return stream.ToArray();
        }

        private static void WriteImage(BinaryWriter writer, FirmwareData fw)
        {
            // BinaryWriter writes both uints little-endian, so each block is 8 bytes followed by
            // the image.
            writer.Write(fw.StartAddress);
            writer.Write((uint)fw.Image.Length);
            writer.Write(fw.Image);
        }

        // Data records of at most 16 bytes never cross a 64 KiB boundary; an 04 record starts each 64 KiB.
        private static byte[] HexBytes(IEnumerable<FirmwareData> images)
        {
            var text = new StringBuilder();
            // -1 matches no real upper half, so the first data record always gets an 04 record
            // before it.
            long upper = -1;
            foreach (var fw in images)
            {
                int count;
                for (int i = 0; i < fw.Image.Length; i += count)
                {
                    uint address = fw.StartAddress + (uint)i;
                    // A new 04 record is written only when the upper 16 address bits change. This
                    // holds across images too: consecutive images in the same 64 KiB block share
                    // one 04 record.
                    if (address >> 16 != upper)
                    {
                        upper = address >> 16;
                        AppendRecord(text, 0, 4, new[] { (byte)(upper >> 8), (byte)upper });
                    }
                    // Each record is cut at 16 bytes, at the image end, or at the next 64 KiB
                    // boundary, whichever comes first. For example, with start 0x0800FFF8 the
                    // first record holds 8 bytes. The next address, 0x08010000, then triggers an
                    // 04 record for 0x0801.
                    count = (int)Math.Min(Math.Min(16, fw.Image.Length - i), 0x10000 - (address & 0xFFFF));
                    AppendRecord(text, address, 0, fw.Image.AsSpan(i, count).ToArray());
                }
            }
            // The type 1 end-of-file record is always appended, even when no image was given.
            AppendRecord(text, 0, 1, new byte[0]);
            return Encoding.ASCII.GetBytes(text.ToString());
        }

        private static void AppendRecord(StringBuilder text, uint address, byte type, byte[] data)
        {
            byte[] record = new byte[data.Length + 5];
            record[0] = (byte)data.Length;
            // Only the low 16 address bits go into the record; the upper half is carried by the 04
            // records.
            record[1] = (byte)(address >> 8);
            record[2] = (byte)address;
            record[3] = type;
            data.CopyTo(record, 4);
            // The checksum makes all record bytes sum to zero modulo 256. For example, an 04
            // record with data 08 00 sums to 0x0E, gets checksum 0xF2, and is written as
            // :020000040800F2.
            record[record.Length - 1] = (byte)-record.Sum(b => b);
            text.Append(':').AppendLine(Convert.ToHexString(record));
        }
    }
}
