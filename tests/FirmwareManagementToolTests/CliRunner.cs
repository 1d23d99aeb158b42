/*
 * Runs the built command-line tool as a child process and prepares its inputs, Intel HEX images
 * and self-signed certificates, in one temporary folder per instance. Run uses that folder as both
 * working directory and HOME, and AddCertificate writes PFX files under the path .NET uses for the
 * current user's personal store on Unix. Dispose deletes the folder and everything in it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace FirmwareManagementToolTests
{
    /// <summary>
    /// Runs the built CLI as a user does, in a temporary folder that is also its HOME, so that the
    /// certificate store it sees holds only this test's certificates.
    /// </summary>
    public class CliRunner : IDisposable
    {
        public readonly string Folder = Directory.CreateTempSubdirectory("fmt").FullName;

        public int Run(out string output, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = Folder };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FirmwareManagementToolCli.dll"));
            args.ToList().ForEach(info.ArgumentList.Add);
            info.Environment["HOME"] = Folder;
            using (Process process = Process.Start(info))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // pipe buffer.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public string InFolder(string name)
        {
            return Path.Combine(Folder, name);
        }

        /// <summary>
        /// Writes a raw Intel HEX image: each 8-byte data record after its own 04 record.
        /// </summary>
        public string WriteHex(string name, uint address, int length)
        {
            var lines = new List<string>();
            for (int i = 0; i < length; i += 8)
            {
                uint at = address + (uint)i;
                // An extended linear address record (type 04) carries the upper 16 address bits,
                // for example 0x08010008 gives bytes 08 01.
                lines.Add(Record(0, 4, new[] { (byte)(at >> 24), (byte)(at >> 16) }));
                // The data record's address field keeps only the low 16 bits; a length of 20 gives
                // records of 8, 8 and 4 bytes, each byte being its index times 7, truncated.
                lines.Add(Record(at, 0, Enumerable.Range(i, Math.Min(8, length - i)).Select(b => (byte)(b * 7)).ToArray()));
            }
            // Type 01 is the end-of-file record.
            lines.Add(Record(0, 1, new byte[0]));
            File.WriteAllLines(InFolder(name), lines);
            return InFolder(name);
        }

        private static string Record(uint address, byte type, byte[] data)
        {
            byte[] record = new byte[] { (byte)data.Length, (byte)(address >> 8), (byte)address, type }.Concat(data).ToArray();
            // The checksum is the two's complement of the byte sum modulo 256: a sum of 0x1A3
            // gives 0x5D.
            return ":" + Convert.ToHexString(record) + ((byte)-record.Sum(b => b)).ToString("X2");
        }

        /// <summary>
        /// Puts a self-signed certificate into the user's personal store as a PFX file.
        /// </summary>
        public X509Certificate2 AddCertificate(string subject, bool rsa, int daysLeft)
        {
            DateTimeOffset notAfter = DateTimeOffset.Now.AddDays(daysLeft);
            CertificateRequest request = rsa
                ? new CertificateRequest(subject, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                : new CertificateRequest(subject, ECDsa.Create(ECCurve.NamedCurves.nistP256), HashAlgorithmName.SHA256);
            // Validity begins 30 days before expiry, so a negative daysLeft yields an already
            // expired certificate.
            X509Certificate2 certificate = request.CreateSelfSigned(notAfter.AddDays(-30), notAfter);
            string store = InFolder(".dotnet/corefx/cryptography/x509stores/my");
            Directory.CreateDirectory(store);
            File.WriteAllBytes(Path.Combine(store, certificate.Thumbprint + ".pfx"), certificate.Export(X509ContentType.Pfx));
            return certificate;
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
