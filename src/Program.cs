/*
 * Reads metadata values from a JSON file, recursively finds files under a folder that match a
 * search pattern, and writes author, company and manager properties into each one as a Word
 * document, putting back each file's original last-write time. Main checks that FolderPath and
 * FileExtension are present before enumerating, then passes each path to UpdateMetadata. A failure
 * on one file is logged to ErrorsFound.txt and the loop moves on to the next file.
 */
using System.IO;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.ExtendedProperties;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SetWordMetadata
{
    internal class Program
    {
        /// <summary>
        /// This relative path is resolved against the current working directory, not the
        /// executable's folder.
        /// </summary>
        private static string jsonFilePath = "./MetadataValues.json";

        /// <summary>
        /// JSON keys that are missing leave their property null, and a null Company or Manager
        /// means that field is left untouched.
        /// </summary>
        public class MetadataValues
        {
            public string Comment { get; set; }
            public string FolderPath { get; set; }
            /// <summary>
            /// This is passed straight to the search as a wildcard pattern such as *.docx, so a
            /// bare extension without a wildcard would not match the intended files.
            /// </summary>
            public string FileExtension { get; set; }
            public string Creator { get; set; }
            public string LastModifiedBy { get; set; }
            public string Manager { get; set; }
            public string Company { get; set; }
        }

        //get list of files of certain type, including subfolders
        public static IEnumerable<string> EnumerateWordFiles(string folderPath, MetadataValues values)
        {
            // Check if the directory exists
            if (!Directory.Exists(folderPath))
            {
                // This is thrown outside the try block, so it reaches Main's handler, which prints
                // the message and stops the run.
                throw new DirectoryNotFoundException("The specified directory does not exist: " + folderPath);
            }

            try
            {
                // Enumerate the matching file paths
                IEnumerable<string> wordFiles = Directory.EnumerateFiles(folderPath, values.FileExtension, new EnumerationOptions { RecurseSubdirectories = true, MatchType = MatchType.Win32, AttributesToSkip = 0, IgnoreInaccessible = true });

                // Return the file paths
                return wordFiles;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"An error occurred: {ex.Message}");
                return new List<string>();
            }
        }

        public static void UpdateMetadata(string filePath, MetadataValues values)
        {
            try
            {
                // The time is captured before opening because saving the document changes it, and
                // it is restored once saving is finished.
                DateTime lastModifiedTime = File.GetLastWriteTime(filePath);

                using (var document = WordprocessingDocument.Open(filePath, true))
                {

                    var properties = document.PackageProperties;

                    // Creator and LastModifiedBy are assigned even when null, unlike Company and
                    // Manager.
                    properties.Creator = values.Creator;
                    properties.LastModifiedBy = values.LastModifiedBy;


                    var extendedFilePropertiesPart = document.ExtendedFilePropertiesPart;

                    // If a document has no extended properties part, no part is created, so
                    // Company and Manager are not written.
                    if (extendedFilePropertiesPart != null)
                    {

                        if (extendedFilePropertiesPart.Properties == null)
                        {
                            extendedFilePropertiesPart.Properties = new Properties();
                        }


                        if (values.Company != null)
                        {
                            // A new element replaces any existing value.
                            extendedFilePropertiesPart.Properties.Company = new Company();
                            extendedFilePropertiesPart.Properties.Company.Text = values.Company;
                        }


                        if (values.Manager != null)
                        {
                            extendedFilePropertiesPart.Properties.Manager = new Manager();
                            extendedFilePropertiesPart.Properties.Manager.Text = values.Manager;
                        }

                        // This writes the extended part's XML, and document.Save then commits the
                        // whole package.
                        extendedFilePropertiesPart.Properties.Save();

                    }

                    document.Save();
                }

                // This only runs on success, so a failed file keeps whatever write time the
                // failure left it with.
                File.SetLastWriteTime(filePath, lastModifiedTime);

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // One line is added per failed file, and the log keeps growing across runs.
                File.AppendAllText("ErrorsFound.txt", $"File: {filePath}  - {ex.Message}\n");
                Console.WriteLine();
                return;
            }
        }
        private static void Main(string[] args)
        {
            Console.WriteLine("Visit our company for more free tools: https://tools-vendor.example");
            Console.WriteLine();

            // Prompt the user to press any key to begin
            Console.WriteLine("Press any key to start.");
            Console.ReadKey();

            try
            {
                string folderPath = "";

                string jsonValues = File.ReadAllText(jsonFilePath);

                Console.WriteLine(jsonValues);

                // Empty JSON or the literal null gives a null result here, while malformed JSON
                // throws into the outer catch.
                MetadataValues meta = JsonConvert.DeserializeObject<MetadataValues>(jsonValues);

                if (meta == null)
                {
                    Console.WriteLine("Please check your JSON file");
                    return;
                }


                if (meta.FolderPath != null)
                {
                    folderPath = meta.FolderPath;
                }
                else
                {
                    Console.WriteLine("Please specify FolderPath");
                    return;
                }

                IEnumerable<string> wordFiles;

                if (meta.FileExtension != null)
                {
                    wordFiles = EnumerateWordFiles(folderPath, meta);
                }
                else
                {
                    Console.WriteLine("Please specify FileExtension");
                    return;
                }



                // Each file's errors are caught inside UpdateMetadata, so one bad document does
                // not stop the loop.
                foreach (string wf in wordFiles)
                {
                    Console.WriteLine("Processing file " + wf);
                    UpdateMetadata(wf, meta);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            Console.WriteLine();
            Console.WriteLine();
            Console.WriteLine("Visit our company for more free tools: https://tools-vendor.example");
            Console.WriteLine();
            // The final key wait keeps a console window open so the output can be read.
            Console.WriteLine("Press any key to close.");
            Console.ReadKey();
        }
    }
}
