/*
 * Command-line entry point that loads a CBL2 OS update, edits the record list of its user image
 * and saves the result. Main reads every argument first and then requires both --input and
 * --output. It loads the update, strips records for each chosen model, adds each listed file and
 * saves. Each removal or addition on the user image's Files list makes UserImage rebuild its data,
 * so the output reflects the edited list. Any exception prints the usage text and the error and
 * sets the exit code to -1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SetCBLUserImage
{
    class Startup
    {
        /// <summary>
        /// These are the model names that --strip-files-for accepts. _RemoveFiles maps each one to
        /// a machine ID, and the usage text prints this list.
        /// </summary>
        private const string _STRIP_MODELS = "73,82,83,83P,86,89,92,92P";

        static void Main(string[] args)
        {
            var fileNames = new List<string>();
            var inputFileName = string.Empty;
            var outputFileName = string.Empty;
            var ignoreChecksums = false;
            var excludeOSUpdate = false;
            var stripFilesFor = new List<string>();

            try
            {
                // Arguments are matched by prefix, ignoring case, in the order given. A repeated
                // --input or --output keeps its last value, and --help returns at once without
                // loading anything.
                foreach (var arg in args)
                {
                    if (arg.StartsWith("--input=", StringComparison.CurrentCultureIgnoreCase))
                    {
                        inputFileName = arg.Substring("--input=".Length);
                        Console.WriteLine("Specified input file: " + inputFileName);
                    }
                    else if (arg.StartsWith("--output=", StringComparison.CurrentCultureIgnoreCase))
                    {
                        outputFileName = arg.Substring("--output=".Length);
                        Console.WriteLine("Specified output file: " + outputFileName);
                    }
                    else if (arg.StartsWith("--help", StringComparison.CurrentCultureIgnoreCase))
                    {
                        _DisplayUsage();
                        return;
                    }
                    else if (arg.StartsWith("--ignore-checksums", StringComparison.CurrentCultureIgnoreCase))
                    {
                        ignoreChecksums = true;
                        Console.WriteLine("Specified ignoring checksums");
                    }
                    else if (arg.StartsWith("--exclude-os", StringComparison.CurrentCultureIgnoreCase))
                    {
                        excludeOSUpdate = true;
                        Console.WriteLine("Specified excluding OS update");
                    }
                    else if (arg.StartsWith("--strip-files-for=", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Unknown names are dropped silently and empty entries are skipped, so
                        // '--strip-files-for=83p,,xx' adds only 83P. A model given twice is added
                        // twice.
                        var validModels = _STRIP_MODELS.Split(',').Select(t => t.ToUpper());
                        var models = arg.Substring("--strip-files-for=".Length).ToUpper();
                        foreach (var model in models.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (validModels.Contains(model))
                            {
                                stripFilesFor.Add(model);
                                Console.WriteLine("Specified removing files for " + model);
                            }
                        }
                    }
                    else if (Directory.Exists(arg))
                    {
                        // An existing directory adds only its top-level files, with each path
                        // rebuilt from the argument as typed. Any other argument is taken as a
                        // file path and is only checked when it is loaded.
                        Console.WriteLine("Specified directory:\t" + arg);

                        foreach (var name in Directory.GetFiles(arg))
                        {
                            var combinedName = Path.Combine(arg, Path.GetFileName(name));
                            Console.WriteLine("\tSpecified file:\t" + combinedName);
                            fileNames.Add(combinedName);
                        }
                    }
                    else
                    {
                        Console.WriteLine("Specified file:\t" + arg);
                        fileNames.Add(arg);
                    }
                }
                // These checks run after the loop so the options may appear in any order. The
                // exception goes to the catch below, which prints the usage text.
                if (string.IsNullOrEmpty(inputFileName))
                {
                    throw new ArgumentException("Input file name not specified");
                }
                if (string.IsNullOrEmpty(outputFileName))
                {
                    throw new ArgumentException("Output file name not specified");
                }
                Console.WriteLine("Loading input file...");
                var updateFile = CBL2OSUpdate.Load(inputFileName, ignoreChecksums);

                // Stripping runs before the new files are added, so files given on this command
                // line stay even if they target a stripped model.
                foreach (var model in stripFilesFor)
                {
                    _RemoveFiles(updateFile, model);
                }

                foreach (var fileName in fileNames)
                {
                    var image = UserImageRecord.LoadFromFile(fileName, ignoreChecksums);
                    if (image != null)
                    {
                        // A loaded record replaces every existing record with the same Type and
                        // the same ToString text, which for array records is the comment. The new
                        // record is appended at the end of the list rather than put in the old
                        // record's place.
                        var existing = updateFile.UserImage.Files.Where(t => t.Type == image.Type && t.ToString() == image.ToString()).ToList();
                        if (existing.Any())
                        {
                            foreach (var record in existing)
                            {
                                updateFile.UserImage.Files.Remove(record);
                            }
                        }
                        updateFile.UserImage.Files.Add(image);
                    }
                    else
                    {
                        // A file that fails to load is reported and skipped, and the run
                        // continues.
                        Console.WriteLine(String.Format("WARNING: '{0}' is not a valid calculator file.", fileName));
                    }
                }
                Console.WriteLine("Writing output file...");
                updateFile.Save(outputFileName, excludeOSUpdate);
                Console.WriteLine("Done.");
            }
            catch (Exception e)
            {
                _DisplayUsage();
                Console.WriteLine("ERROR: " + e.ToString());
                // Setting ExitCode lets Main return normally while still reporting failure to the
                // calling process.
                Environment.ExitCode = -1;
            }
        }

        /// <summary>
        /// Removes every Application and Program record whose MachineID equals the byte mapped from
        /// model. Records of any other type are left in place.
        /// </summary>
        private static void _RemoveFiles(CBL2OSUpdate updateFile, string model)
        {
            byte machineID;

            // Main has already upper-cased and validated the names, and this fixed table turns
            // each one into the byte that is compared.
            switch (model)
            {
                case "73":
                    machineID = 0x74;
                    break;
                case "82":
                    machineID = 0x82;
                    break;
                case "83":
                    machineID = 0x83;
                    break;
                case "83P":
                    machineID = 0x73;
                    break;
                case "86":
                    machineID = 0x86;
                    break;
                case "89":
                    machineID = 0x98;
                    break;
                case "92":
                    machineID = 0x89;
                    break;
                case "92P":
                    machineID = 0x88;
                    break;
                default:
                    throw new InvalidOperationException("Invalid model specified: " + model);
            }

            // Matches are collected into a list first, because removing from the BindingList while
            // enumerating it would invalidate the enumeration.
            var toRemove = updateFile.UserImage.Files.Where(t =>
                {
                    var ret = false;
                    if (t.Type == UserImageRecord.RecordType.Application)
                    {
                        var app = t as ApplicationRecord;
                        ret = machineID == app.MachineID;
                    }
                    else if (t.Type == UserImageRecord.RecordType.Program)
                    {
                        var program = t as ProgramRecord;
                        ret = machineID == program.MachineID;
                    }
                    return ret;
                }).ToList();

            if (toRemove.Any())
            {
                foreach (var record in toRemove)
                {
                    updateFile.UserImage.Files.Remove(record);
                }
            }
        }

        /// <summary>
        /// Prints the executing assembly's name and version followed by the option summary. It runs
        /// for --help and for any error.
        /// </summary>
        private static void _DisplayUsage()
        {
            var assemblyName = Assembly.GetExecutingAssembly().GetName();
            Console.WriteLine(assemblyName.Name + " " + assemblyName.Version.ToString());
            Console.WriteLine("Allows manipulating the \"user image\" included with TI-CBL2/LabPro updates.");
            Console.WriteLine();
            Console.WriteLine("Arguments:");
            Console.WriteLine("--help\t\t\tThis help text.");
            Console.WriteLine("--input\t\t\tInput C2U OS upgrade file name.");
            Console.WriteLine("--output\t\tOutput C2U OS upgrade file name.");
            Console.WriteLine("--ignore-checksums\tSkip checksum checks on Intel Hex and user image data.");
            Console.WriteLine("--strip-files-for\tComma-delimited list of models to remove all files for.");
            Console.WriteLine("\tValid models: " + _STRIP_MODELS);
            Console.WriteLine();
            Console.WriteLine("Specify a list of files to include with the update on the command line.");
            Console.WriteLine("Example: --input=input.c2u --output=output.c2u MYPRGM.8XP MYAPP.8XK");
            Console.WriteLine();
        }
    }
}
