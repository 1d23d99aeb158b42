/*
 * Describes the command-line switches that CommandLineParser binds into an Options instance, which
 * Main reads to choose its processing steps. Switches that are left out keep their defaults: null
 * strings, false booleans and zero for the flags value.
 */
using CommandLine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FirmwareManagementToolLib
{
    public class Options
    {
        /// <summary>
        /// Required, so parsing fails without it; one argument such as "a.hex;b.hex" is split on
        /// ';' into two paths.
        /// </summary>
        [Option('i', "image", Required = true, Separator = ';', HelpText = "images file paths")]
        public IEnumerable<string> images { get; set; }

        [Option('s', "sign", Required = false, HelpText = "Sign (or resign) images")]
        public bool Sign { get; set; }

        [Option('c', "certificateName", Required = false, HelpText = "Define certificate name to sign image with If undefined, first appropriate certificate will be chosen.")]
        public string CertificateName { get; set; }

        [Option('n', "name", Required = false, HelpText = "Output file name (without extension)")]
        public string OutputFileName { get; set; }

        [Option('o', "folder", Required = false, HelpText = "Output folder path")]
        public string OutputFolder { get; set; }

        [Option('m', "mergeHex", Required = false, HelpText = "Merge All Hex Files")]
        public bool MergeHex { get; set; }

        [Option('z', "zipOutputFiles", Required = false, HelpText = "Zip output files")]
        public bool ZipOutputFiles { get; set; }

        /// <summary>
        /// Used only when -f is also given, where it both becomes the image version and determines
        /// the firmware type.
        /// </summary>
        [Option('e', "imageVersion", HelpText = "Optionally insert image version.")]
        public string ImageVersion { get; set; }



        [Option('f', "imageIdentifier", HelpText = "Optionally insert image identifier.")]
        public string ImageIdentifier { get; set; }

        

        /// <summary>
        /// Only the low byte of this value is written into the image flags.
        /// </summary>
        [Option('g', "additionalFlags", HelpText = "Optionally insert image additional flags.")]
        public int AdditionalFlags { get; set; }



        [Option('l', "listCertificates", HelpText = "List available installed certificates.")]
        public bool ListCertificates { get; set; }

        [Option('p', "composite", HelpText = "Create composite image.")]
        public bool Composite { get; set; }

        [Option('x', "extract", HelpText = "Extract current information from file.")]
        public bool Extract { get; set; }

        [Option('v', "version", HelpText = "Prints version information to standard output.")]
        public bool Version { get; set; }

        [Option('y', "ssnXML", HelpText = "Generates SSN specific XML file.")]
        public bool ssnXML { get; set; }
    }
}
