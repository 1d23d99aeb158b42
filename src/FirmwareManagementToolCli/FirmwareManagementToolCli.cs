/*
 * Command-line front end that loads firmware image files, optionally signs them with an installed
 * certificate, and writes the files derived from them. Main parses the arguments into Options,
 * expands the given paths (a folder becomes every .hex file beneath it), builds one FirmwareData
 * per path and gathers them in a static list through AddFirmwareData. Every later step hands that
 * same list to one library instance. The steps run in a fixed order (sign and write outputs, merge
 * hex, composite, zip, info files, SSN XML), each gated by its option. The first failing step ends
 * the program with -1; success returns 0.
 */
using CommandLine;
using System;
using System.Collections.Generic;
using System.Linq;
using FirmwareManagementToolLib;
using System.IO;
using System.Reflection;

namespace FirmwareManagementToolCli
{
    class FirmwareManagementToolCli
    {
        /// <summary>
        /// Single library instance, created at the start of Main and used for every processing
        /// step.
        /// </summary>
        private static FirmwareManagementToolLib.FirmwareManagementToolLib _fwMngt;
        /// <summary>
        /// Images accepted so far; filled by AddFirmwareData and passed whole to each library call,
        /// so all steps see the same objects and order.
        /// </summary>
        private static List<FirmwareData> _firmwareDatas;

        static int Main(string[] args)
        {
            _fwMngt = new FirmwareManagementToolLib.FirmwareManagementToolLib();
            _firmwareDatas = new List<FirmwareData>();


            // If parsing fails (for example when -i is absent), WithParsed is skipped and this
            // default instance, with images null and every flag false, is what the checks below
            // see.
            Options options = new Options();
            Parser.Default.ParseArguments<Options>(args)
                .WithParsed(o =>
                    {
                        options = o;
                    });

            Console.WriteLine("FirmwareManagementToolLib version: " + _fwMngt.GetFirmwareManagementToolLibVersion() +
                Environment.NewLine + "cli version: " + Version() + ".");

            // Listing returns before the image checks, but only when parsing succeeded, so -i must
            // still be supplied.
            if (options.ListCertificates)
	        {
                Console.WriteLine("Available certificates:");
                List<string> availableCertificateNames = EcdsaHelpers.GetAvailableCertificateNames();
                foreach (var cn in availableCertificateNames)
                {
                    Console.WriteLine("- " + cn);
                }
                return 0;
	        }

            if (options.images == null)
            {
                Console.WriteLine("At least one image should be processed! Exiting ...");
                return -1;
            }

            // Replaces the raw arguments with full paths, folders expanded; null means at least
            // one file is missing.
            options.images = CheckFilePaths(options.images);
            if (options.images == null)
            {
                Console.WriteLine("invalid file path(s) detected! Exiting ...");
                return -1;
            }

            //Add firmwares
            foreach (var imagePath in options.images)
            {
                FirmwareData fw;
                // An identifier switches to the constructor that takes explicit metadata, with the
                // type derived from the version string; without one, the two-argument constructor
                // is used for the file alone.
                if (!string.IsNullOrEmpty(options.ImageIdentifier))
                {
                    FirmwareTypeEnum firmwareType = FirmwareTypeName.GetFirmwareType(options.ImageVersion);
                    // Only the low byte of the integer option is stored, followed by three zero
                    // bytes.
                    byte[] additionalFlags = { (byte)options.AdditionalFlags,0,0,0 };
                    fw = new FirmwareData(imagePath, options.ImageIdentifier, options.ImageVersion,
                        firmwareType, additionalFlags);
                }
                else
                {
                    fw = new FirmwareData(imagePath, true);
                }
                
                // All output flags are set on every image; which outputs are actually produced
                // depends on the option checks further down.
                fw.SignImage = true;
                fw.CreateHex = true;
                fw.CreateBinary = true;
                fw.CreateTxtXml = true;
                fw.CreateMvfw = true;
                fw.MergeHex = true;
                fw.CreateComposite = true;
                fw.CreatePackage = true;
                
                // One unrecognised image aborts the whole run before any output is written.
                if (AddFirmwareData(fw))
                {
                    Console.WriteLine("Processing image file " + imagePath + " ... OK.");
                }
                else
                {
                    Console.WriteLine("Processing image file " + imagePath + " ... FAILED. Exiting.");
                    return -1;
                }
            }

            string outputFolder;
            if (!string.IsNullOrEmpty(options.OutputFolder))
            {
                outputFolder = options.OutputFolder;
                // CreateDirectory also creates missing parent folders and does nothing if the
                // folder already exists.
                Directory.CreateDirectory(outputFolder);
            }
            else
            {
                // Null is passed on to the library calls when no output folder is given.
                outputFolder = null;
            }
            
            string outputFileName;
            if (!string.IsNullOrEmpty(options.OutputFileName))
            {
                // One explicit name cannot serve several images, so the override is dropped rather
                // than making outputs overwrite each other.
                if (_firmwareDatas.Count > 1)
                {
                    Console.WriteLine("Cannot explicitly set filename on multiple images. Using default names ...");
                    outputFileName = null;
                }
                else
                {
                    outputFileName = options.OutputFileName;
                }
            }
            else
            {
                outputFileName = null;
            }

            if (options.Sign)
            {
                string chosenCertificate = null;
                string user = Environment.UserName;

                // A name given with -c skips the search entirely but is still checked for validity
                // below.
                if (!string.IsNullOrEmpty(options.CertificateName))
                {
                    chosenCertificate = options.CertificateName;
                    Console.WriteLine("Force using certificate name " + options.CertificateName + ".");
                }
                else
                {
                    var names = EcdsaHelpers.GetAvailableCertificateNames();
                    switch (names.Count)
                    {
                        case 0:
                            Console.WriteLine("Could not find valid Dalteria certificates under user " + user);
                            return -1;
                        case 1:
                            chosenCertificate = EcdsaHelpers.GetAvailableCertificateNames()[0];
                            Console.WriteLine("Using certificate name: " + chosenCertificate + ". User: " + user + ".");
                            break;
                        // With several certificates and no -c, the first one found is used and the
                        // user is told to choose with -c.
                        default:
                            if (string.IsNullOrEmpty(options.CertificateName))
                            {
                                chosenCertificate = EcdsaHelpers.GetAvailableCertificateNames()[0];
                                Console.WriteLine(string.Format("Found {0} valid certificates. " +
                                    "Need to specify certificate name using option -c. By default using {1}",
                                    names.Count, chosenCertificate));
                            }
                            else
                            {
                                chosenCertificate = options.CertificateName;
                                Console.WriteLine(string.Format("Found {0} valid certificates. Using {1}",
                                    names.Count, chosenCertificate));
                            }
                            break;

                    }
                }
                // Runs for every path above, so a forced name that is not installed for the
                // current user stops the run here.
                if (!SigningCertificates.CheckIfCertificateNameIsValid(chosenCertificate))
                {
                    Console.WriteLine("Provided certificate name " + chosenCertificate +
                        " is not valid for user " + user + ".");
                    return -1;
                }

                if (_fwMngt.SignImages(_firmwareDatas, chosenCertificate))
                {
                    Console.WriteLine("Signing firmwares succeeded ...");
                    foreach (var fwdata in _firmwareDatas)
                    {
                        Console.WriteLine(fwdata.GetImageInformation(false));
                    }
                }
                else
                {
                    Console.WriteLine("Could not sign firmwares with certificate " + chosenCertificate + ". Exiting ...");
                    return -1;
                }

                Console.WriteLine("Writing binary files ...");
                // These four writers run only when signing was requested, and their return values
                // are not checked.
                _fwMngt.WriteBinaryFiles(_firmwareDatas, outputFolder, outputFileName);
                Console.WriteLine("Writing HEX files ...");
                _fwMngt.WriteHexFiles(_firmwareDatas, outputFolder, outputFileName);
                Console.WriteLine("Writing info (txt and xml) files ...");
                _fwMngt.CreateInfoFiles(_firmwareDatas, outputFolder, outputFileName);
                Console.WriteLine("Writing mvfw files ...");
                _fwMngt.CreateMvfwFiles(_firmwareDatas, outputFolder, false, false, 600, false, outputFileName);
            }
           
            if (options.MergeHex)
            {
                if (_fwMngt.MergeHexImages(_firmwareDatas, outputFolder))
                {
                    Console.WriteLine("Merging Hex files succeeded.");
                }
                else
                {
                    Console.WriteLine("Merging Hex files did not succeed. Exiting ...");
                    return -1;
                }
            }



            if (options.Composite)
            {
                // Orders the shared list by firmware type before the composite is built; the
                // reordering also carries over to the zip and info steps that follow.
                _firmwareDatas.Sort(delegate(FirmwareData a, FirmwareData b)
                { return a.FirmwareType.CompareTo(b.FirmwareType); });

                if (_fwMngt.WriteCompositeImage(_firmwareDatas, outputFolder))
                {
                    Console.WriteLine("Creating composite file succeeded.");

                }
                else
                {
                    Console.WriteLine("Creating composite file did not succeed. Exiting ...");
                    return -1;
                }
            }

            if (options.ZipOutputFiles)
            {
                if (_fwMngt.CreatePackages(_firmwareDatas, outputFolder, false, false, 600, false))
                {
                    Console.WriteLine("Creating zip packages succeeded.");
                }
                else
                {
                    Console.WriteLine("Could not create zip packages.");
                    return -1;
                }
                     
            }

            if (options.Extract)
            {
                // Uses a null file name, so default names apply even when -n was given.
                if (_fwMngt.CreateInfoFiles(_firmwareDatas, outputFolder, null))
                {
                    Console.WriteLine("Creating info files succeeded.");
                }
                else
                {
                    Console.WriteLine("Creating info files did not succeed.");
                    return -1;
                }
            }

            if (options.ssnXML)
            {
                SsnXml.CreateSsnXml(_firmwareDatas, null);
            }

            return 0;
        }

        /// <summary>
        /// Accepts an image only if its firmware type was recognised; the unknown case is thrown
        /// and caught here, so the caller just sees false and the list is left unchanged.
        /// </summary>
        private static bool AddFirmwareData(FirmwareData fw)
        {
            try
            {
                if (fw.FirmwareType == FirmwareTypeEnum.Unknown)
                {
                    throw new Exception("Could not identify firmware type.");
                }
                _firmwareDatas.Add(fw);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Turns the path arguments into full file paths, then checks that each one exists.
        /// Trailing double quotes are trimmed first. A folder expands to its .hex files, so a
        /// folder with none adds nothing. Any missing entry prints a message and makes the whole
        /// result null.
        /// </summary>
        private static IEnumerable<string> CheckFilePaths(IEnumerable<string> paths)
        {
            var list = new List<string>();
            foreach (var path in paths)
            {
                string fixedPath = Path.GetFullPath(path.TrimEnd('\"'));

                if (Directory.Exists(fixedPath))
                {
                    list.AddRange(LoadFilesFromFolder(fixedPath));
                }
                else
                {
                    list.Add(fixedPath);
                }
            }

            foreach (var fileInList in list)
            {
                if (!File.Exists(fileInList))
                {
                    Console.WriteLine(string.Format("File {0} does not exist. Terminating.", fileInList));
                    return null;
                }
            }
            return list;
        }

        /// <summary>
        /// Searches all subfolders recursively and collects full paths of files matching *.hex.
        /// </summary>
        private static IEnumerable<string> LoadFilesFromFolder(string folder)
        {
            List<string> list = new List<string>();
            DirectoryInfo dir = new DirectoryInfo(folder);

            foreach (var fi in dir.GetFiles("*.hex", SearchOption.AllDirectories))
            {
                list.Add(fi.FullName);
            }
            return list;
        }

        /// <summary>
        /// Formats the assembly version followed by a timestamp derived from it.
        /// </summary>
        private static string Version()
        {
            var assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
            // Build counts days and Revision counts two-second steps from the base date; Build 10
            // with Revision 900 gives ten days after the base plus 1800 seconds, half an hour.
            DateTime release_date = new DateTime(2000, 1, 1).AddDays(assemblyVersion.Build).AddSeconds(assemblyVersion.Revision * 2);
            return string.Format("{0} ({1})", assemblyVersion, release_date);
        }
    }

}
