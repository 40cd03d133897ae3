/*
 * Checks the metadata stamping in SetWordMetadata.Program against real .docx packages built in a
 * temporary folder. Each test gets its own folder and its own copy of the values, because xUnit
 * creates a new class instance for each test and disposes it afterwards. Documents get a fixed
 * last-write time, so the tests can prove that stamping keeps it. EnumerateWordFiles finds the
 * files and UpdateMetadata stamps each path it returns.
 */
using System;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.ExtendedProperties;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Xunit;
using static SetWordMetadata.Program;

namespace SetWordMetadata.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Set and read back in local time, so the equality checks compare like with like.
        /// </summary>
        private static readonly DateTime LastWriteTime = new DateTime(2020, 1, 2, 3, 4, 5);

        /// <summary>
        /// A field initializer, so each test instance makes a fresh folder that Dispose deletes
        /// recursively.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// This object is shared by one test's calls; the last test sets its Company and Manager to
        /// null without affecting the other tests.
        /// </summary>
        private readonly MetadataValues values = new MetadataValues
        {
            FileExtension = "*.docx",
            Creator = "New Creator",
            LastModifiedBy = "New Editor",
            Company = "New Company",
            Manager = "New Manager"
        };

        // Makes a real .docx, with an extended-properties part holding Company and Manager when asked
        private static string MakeDocument(string path, bool withExtendedPart)
        {
            // WordprocessingDocument.Create needs the folder to exist, which matters for nested
            // paths such as sub/deeper.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var document = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            {
                document.AddMainDocumentPart().Document = new Document(new Body());
                document.PackageProperties.Creator = "Old Creator";
                if (withExtendedPart)
                {
                    document.AddExtendedFilePropertiesPart().Properties = new Properties(
                        new Company("Old Company"), new Manager("Old Manager"));
                }
            }
            // The time is set after the using block closes the package, because saving on dispose
            // rewrites the file and would change its time.
            File.SetLastWriteTime(path, LastWriteTime);
            return path;
        }

        [Fact]
        public void EveryMatchingDocumentInFolderAndSubfoldersIsStampedAndKeepsItsTime()
        {
            MakeDocument(Path.Combine(folder, "a.docx"), true);
            MakeDocument(Path.Combine(folder, "sub", "deeper", "b.docx"), true);
            // This file does not match *.docx, so it must not be counted.
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "");
            // a subfolder that can't be read is passed over, and the documents found after it are still stamped
            string locked = Directory.CreateDirectory(Path.Combine(folder, "locked")).FullName;
            // SetUnixFileMode works only on Unix-like systems, so this test cannot run on Windows.
            File.SetUnixFileMode(locked, UnixFileMode.None);

            // ToList forces the whole enumeration while the folder is still locked, in case the
            // enumeration is lazy.
            var files = EnumerateWordFiles(folder, values).ToList();
            // Permissions are restored so that Dispose can delete the folder.
            File.SetUnixFileMode(locked, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            foreach (string wf in files)
            {
                UpdateMetadata(wf, values);
            }

            // Only a.docx and b.docx should be found; notes.txt and the empty locked folder yield
            // nothing.
            Assert.Equal(2, files.Count);
            Assert.Contains(Path.Combine(folder, "sub", "deeper", "b.docx"), files);
            foreach (string wf in files)
            {
                Assert.Equal(LastWriteTime, File.GetLastWriteTime(wf));
                using (var document = WordprocessingDocument.Open(wf, false))
                {
                    Assert.Equal("New Creator", document.PackageProperties.Creator);
                    Assert.Equal("New Editor", document.PackageProperties.LastModifiedBy);
                    Assert.Equal("New Company", document.ExtendedFilePropertiesPart.Properties.Company.Text);
                    Assert.Equal("New Manager", document.ExtendedFilePropertiesPart.Properties.Manager.Text);
                }
            }
        }

        [Fact]
        public void MissingFolderThrowsWithItsPath()
        {
            string missing = Path.Combine(folder, "missing");

            // Assert.Throws only calls the method and never enumerates the result, so the folder
            // check must happen at call time.
            var ex = Assert.Throws<DirectoryNotFoundException>(() => EnumerateWordFiles(missing, values));

            Assert.Equal("The specified directory does not exist: " + missing, ex.Message);
        }

        [Fact]
        public void CorruptFileIsLoggedToErrorsFoundWithoutThrowing()
        {
            string corrupt = Path.Combine(folder, "corrupt.docx");
            File.WriteAllText(corrupt, "this is not a Word document");

            UpdateMetadata(corrupt, values);

            // Only the path prefix of the log line is checked; the error text after the dash is
            // not.
            Assert.Contains($"File: {corrupt}  - ", File.ReadAllText("ErrorsFound.txt"));
        }

        [Fact]
        public void ExtendedPropertiesAreOnlyWrittenWhereThePartAndTheValueExist()
        {
            string withoutPart = MakeDocument(Path.Combine(folder, "nopart.docx"), false);
            string withPart = MakeDocument(Path.Combine(folder, "part.docx"), true);
            // With these values null, the extended part should be left untouched.
            values.Company = null;
            values.Manager = null;

            UpdateMetadata(withoutPart, values);
            UpdateMetadata(withPart, values);

            using (var document = WordprocessingDocument.Open(withoutPart, false))
            {
                Assert.Equal("New Creator", document.PackageProperties.Creator);
                // Stamping must not create an extended part where none existed.
                Assert.Null(document.ExtendedFilePropertiesPart);
            }
            // The time is kept even when only package properties are written.
            Assert.Equal(LastWriteTime, File.GetLastWriteTime(withoutPart));
            using (var document = WordprocessingDocument.Open(withPart, false))
            {
                Assert.Equal("New Editor", document.PackageProperties.LastModifiedBy);
                Assert.Equal("Old Company", document.ExtendedFilePropertiesPart.Properties.Company.Text);
                Assert.Equal("Old Manager", document.ExtendedFilePropertiesPart.Properties.Manager.Text);
            }
        }
    }
}
