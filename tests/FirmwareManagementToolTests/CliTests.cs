/*
 * Runs the command-line tool end to end through the inherited Run helper and checks its exit code
 * (0 or 255), console text and output files. Most tests start from a HEX file made by WriteHex and
 * tag it with identifier and version options. WriteTaggedImages builds a tagged bootloader and
 * application image, which the merge, composite, package and ssn tests reuse. Signed output is
 * checked twice: by verifying the signature with the certificate's public key, and by reading the
 * written HEX back through the tool. The certificate tests add certificates with AddCertificate
 * and check which ones the tool lists or refuses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using FirmwareManagementToolLib;
using Xunit;

namespace FirmwareManagementToolTests
{
    public class CliTests : CliRunner
    {
        /// <summary>
        /// The tool's messages name the current user, so the expected texts are built from this
        /// value.
        /// </summary>
        private static readonly string User = Environment.UserName;

        [Fact]
        public void MissingPathIsReported()
        {
            // 255 is the failure exit code throughout these tests.
            Assert.Equal(255, Run(out string output, "-i", "missing.hex"));
            Assert.Contains("File " + InFolder("missing.hex") + " does not exist. Terminating.", output);
            Assert.Contains("invalid file path(s) detected! Exiting ...", output);
            // The failure must appear as a message, not as an unhandled exception trace.
            Assert.DoesNotContain("Exception", output);
        }

        [Fact]
        public void ExtractShowsTheTaggedHeader()
        {
            WriteHex("raw.hex", 0x08000000, 256);
            Assert.Equal(0, Run(out string output, "-i", "raw.hex", "-f", "MOTOR", "-e", "APP_1.2.0", "-g", "300", "-x", "-o", "out"));
            Assert.Contains("FirmwareManagementToolLib version: 1.0.0.0\ncli version: 1.0.", output);
            Assert.Contains("Creating info files succeeded.", output);
            // Type Application follows from the APP prefix of the version. The check starts at
            // Identifier because the Image line holds the input path.
            Assert.Contains("Identifier: MOTOR\nVersion: APP_1.2.0\nType: Application\nAdditionalFlags: 2C-00-00-00\n" +
                "StartAddress: 0x08000000\nSize: 256\n", File.ReadAllText(InFolder("out/MOTOR_APP_1.2.0.txt")));
            Assert.Contains("<Type>Application</Type>", File.ReadAllText(InFolder("out/MOTOR_APP_1.2.0.xml")));
        }

        [Fact]
        public void UnidentifiedImagesStopTheRun()
        {
            WriteHex("raw.hex", 0x08000000, 256);
            // Both an empty identifier and an identifier given without a version must fail before
            // any output folder is created.
            foreach (string identifier in new[] { "", "MOTOR" })
            {
                Assert.Equal(255, Run(out string output, "-i", "raw.hex", "-f", identifier, "-x", "-o", "out"));
                Assert.Contains("Processing image file " + InFolder("raw.hex") + " ... FAILED. Exiting.", output);
                Assert.False(Directory.Exists(InFolder("out")));
            }
        }

        [Theory]
        [InlineData("BL_1.0", FirmwareTypeEnum.Bootloader)]
        [InlineData("APP_1.2.0", FirmwareTypeEnum.Application)]
        [InlineData("DRV_1.0", FirmwareTypeEnum.Unknown)]
        [InlineData(null, FirmwareTypeEnum.Unknown)]
        public void VersionNamesTheType(string version, FirmwareTypeEnum type)
        {
            // A null version and an unknown prefix both give Unknown.
            Assert.Equal(type, FirmwareTypeName.GetFirmwareType(version));
        }

        [Fact]
        public void ListsOnlyDalteriaCertificates()
        {
            AddCertificate("CN=Signer, O=Dalteria", false, 30);
            AddCertificate("CN=Other, O=Elsewhere", false, 30);
            Assert.Equal(0, Run(out string output, "-l", "-i", "x.hex"));
            // Only certificates whose issuer passes the filter are listed, so Other is left out.
            Assert.Contains("Available certificates:\n- Signer\n", output);
            Assert.DoesNotContain("Other", output);
        }

        [Fact]
        public void SignsAndWritesOutputsThatReadBack()
        {
            X509Certificate2 certificate = AddCertificate("CN=Signer, O=Dalteria", false, 30);
            // 0x0800FFF8 plus 256 bytes crosses 0x08010000, so the HEX writer must split a record
            // at that boundary.
            WriteHex("raw.hex", 0x0800FFF8, 256);
            Assert.Equal(0, Run(out string output, "-i", "raw.hex", "-f", "MOTOR", "-e", "APP_1.2.0", "-s", "-o", "out"));
            Assert.Contains("Using certificate name: Signer. User: " + User + ".\nSigning firmwares succeeded ...", output);
            byte[] image = File.ReadAllBytes(InFolder("out/MOTOR_APP_1.2.0.bin"));
            // 0x44 is offset 68, the signature field; zeroing it rebuilds exactly the data that
            // was signed.
            byte[] signature = image.Skip(0x44).Take(64).ToArray();
            Array.Clear(image, 0x44, 64);
            Assert.True(certificate.GetECDsaPublicKey().VerifyData(image, signature, HashAlgorithmName.SHA256));
            Assert.True(File.Exists(InFolder("out/MOTOR_APP_1.2.0.mvfw")));

            // The image crosses 0x08010000: no data record may run past a 64 KiB boundary, and the
            // HEX file read back without -f shows the same header, address, size and signature.
            Assert.All(File.ReadLines(InFolder("out/MOTOR_APP_1.2.0.hex")).Where(l => l.Substring(7, 2) == "00"),
                l => Assert.True(Convert.ToInt32(l.Substring(1, 2), 16) + Convert.ToInt32(l.Substring(3, 4), 16) <= 0x10000));
            Assert.Equal(0, Run(out output, "-i", "out/MOTOR_APP_1.2.0.hex", "-x", "-o", "back"));
            // The first line holds the image path, which differs between the two runs, so it is
            // skipped.
            Assert.Equal(File.ReadLines(InFolder("out/MOTOR_APP_1.2.0.txt")).Skip(1),
                File.ReadLines(InFolder("back/MOTOR_APP_1.2.0.txt")).Skip(1));
        }

        [Fact]
        public void RefusesMissingExpiredAndRsaCertificates()
        {
            WriteHex("raw.hex", 0x08000000, 256);
            string[] sign = { "-i", "raw.hex", "-f", "MOTOR", "-e", "APP_1.2.0", "-s", "-o", "out" };
            AddCertificate("CN=Other, O=Elsewhere", false, 30);
            // With no certificate from the expected issuer, the run fails before signing.
            Assert.Equal(255, Run(out string output, sign));
            Assert.Contains("Could not find valid Dalteria certificates under user " + User, output);

            // As the test's name says, these are the expired and the RSA cases; each must fail the
            // by-name validity check.
            AddCertificate("CN=Old, O=Dalteria", false, -1);
            AddCertificate("CN=Rsa, O=Dalteria", true, 30);
            foreach (string name in new[] { "Old", "Rsa" })
            {
                Assert.Equal(255, Run(out output, sign.Concat(new[] { "-c", name }).ToArray()));
                Assert.Contains("Provided certificate name " + name + " is not valid for user " + User + ".", output);
            }
            // Every refusal happens before any output file is written.
            Assert.Empty(Directory.GetFiles(InFolder("out")));
        }

        [Fact]
        public void MergesImagesAtTheirAddresses()
        {
            List<FirmwareData> images = WriteTaggedImages();
            // A folder given as input takes every HEX file under it, here the two merged.hex
            // files.
            Assert.Equal(0, Run(out string output, "-i", "tagged", "-m", "-o", "out"));
            Assert.Contains("Merging Hex files succeeded.", output);
            var merged = new FirmwareData(InFolder("out/merged.hex"), false);
            foreach (FirmwareData image in images)
            {
                // Each image's bytes must sit at its own start address within the merged image;
                // the gap between the images is not checked.
                Assert.Equal(image.Image, merged.Image.Skip((int)(image.StartAddress - merged.StartAddress)).Take(image.Image.Length));
            }
        }

        [Fact]
        public void OverlappingImagesAreNotMerged()
        {
            WriteHex("a.hex", 0x08000000, 256);
            WriteHex("b.hex", 0x08000080, 256);
            Assert.Equal(255, Run(out string output, "-i", "a.hex;b.hex", "-f", "A", "-e", "APP_1", "-m", "-o", "out"));
            Assert.Contains("Merging Hex files did not succeed. Exiting ...", output);
            Assert.False(File.Exists(InFolder("out/merged.hex")));
        }

        [Fact]
        public void CompositeHoldsTheBootloaderFirst()
        {
            List<FirmwareData> images = WriteTaggedImages();
            // The inputs are given application first, yet composite.bin is expected to start with
            // the bootloader.
            Assert.Equal(0, Run(out string output, "-i", "tagged/app/merged.hex;tagged/bl/merged.hex", "-p", "-o", "out"));
            Assert.Contains("Creating composite file succeeded.", output);
            // The expected bytes are, for each image: start address, length as 4 bytes, then the
            // image itself, in the bootloader-first order that WriteTaggedImages returns.
            Assert.Equal(images.SelectMany(f => BitConverter.GetBytes(f.StartAddress)
                .Concat(BitConverter.GetBytes(f.Image.Length)).Concat(f.Image)), File.ReadAllBytes(InFolder("out/composite.bin")));
        }

        [Fact]
        public void PackagesHoldEveryOutput()
        {
            WriteTaggedImages();
            Assert.Equal(0, Run(out string output, "-i", "tagged", "-z", "-o", "out"));
            Assert.Contains("Creating zip packages succeeded.", output);
            Assert.True(File.Exists(InFolder("out/BL1_BL_2.0.zip")));
            using (ZipArchive zip = ZipFile.OpenRead(InFolder("out/APP1_APP_1.0.zip")))
            {
                // All five entries appear, in the order CreatePackages adds them, even though only
                // -z was given.
                Assert.Equal(new[] { ".bin", ".hex", ".txt", ".xml", ".mvfw" }.Select(e => "APP1_APP_1.0" + e),
                    zip.Entries.Select(e => e.Name));
                var mvfw = new MemoryStream();
                zip.GetEntry("APP1_APP_1.0.mvfw").Open().CopyTo(mvfw);
                // Offset 5 skips the 4 magic bytes and the flag byte and lands on the timeout.
                Assert.Equal(600, BitConverter.ToInt32(mvfw.ToArray(), 5));
            }
        }

        [Fact]
        public void SsnXmlListsEveryImage()
        {
            WriteTaggedImages();
            Assert.Equal(0, Run(out string output, "-i", "tagged", "-y"));
            // The names are sorted before comparing, so the order of images in ssn.xml is not
            // asserted. Without -o, the file lands in the working folder.
            Assert.Equal(new[] { "APP1", "BL1" }, XElement.Load(InFolder("ssn.xml")).Elements("FirmwareImage")
                .Select(f => f.Element("Identifier").Value).OrderBy(n => n));
        }

        /// <summary>
        /// Tags a bootloader and an application image, each written by -m into its own folder under
        /// tagged/, and returns them bootloader first.
        /// </summary>
        private List<FirmwareData> WriteTaggedImages()
        {
            // The application starts 0x4000 above the bootloader, so the two images never overlap
            // when merged.
            WriteHex("app.hex", 0x08004000, 300);
            WriteHex("bl.hex", 0x08000000, 200);
            // Each -m run writes a merged.hex holding the tagged image into its own folder.
            Run(out string output, "-i", "app.hex", "-f", "APP1", "-e", "APP_1.0", "-m", "-o", "tagged/app");
            Run(out output, "-i", "bl.hex", "-f", "BL1", "-e", "BL_2.0", "-m", "-o", "tagged/bl");
            // Reading with readHeader true recovers identifier, version and type from the written
            // headers.
            return new[] { "tagged/bl/merged.hex", "tagged/app/merged.hex" }
                .Select(p => new FirmwareData(InFolder(p), true)).ToList();
        }
    }
}
