/*
 * Extracts the entries of an optionally password-protected zip into a folder, using SharpZipLib's
 * streaming reader. ExtractAll reads entries in archive order and raises OnZipFile before handling
 * each one. It rejects any entry whose resolved path falls outside the destination and creates
 * directories as needed. For each file entry, it passes the stream to DecompressAndWriteFile,
 * which reads until the current entry is exhausted.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;

namespace DordaLix.Helpers
{
    public class Zip
    {
        public delegate void ZipFile(string FileName);
        public event Zip.ZipFile OnZipFile;
        public class ZipInfo
        {
            public string Comment { get; set; }
        }
        /// <summary>
        /// Returns the number of file entries written; directory entries are not counted. Any
        /// failure is rethrown as a plain Exception prefixed "ExtractAll : ", and the original
        /// exception type is lost.
        /// </summary>
        public int ExtractAll(string source, string password, string destination)
        {
            ZipInputStream inputStream = null;
            int NumberOfFiles = 0;

            try
            {
                inputStream = new ZipInputStream(File.OpenRead(source));
                inputStream.Password = password;

                if (!Directory.Exists(destination))
                    Directory.CreateDirectory(destination);

                // The trailing separator stops the prefix test from accepting a sibling folder:
                // with base "C:\out\", the path "C:\out2\a" is rejected.
                string baseFolder = Path.GetFullPath(destination);
                if (!baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    baseFolder += Path.DirectorySeparatorChar;

                ZipEntry ENTRY;
                while ((ENTRY = inputStream.GetNextEntry()) != null)
                {
                    string directoryName = Path.GetDirectoryName(ENTRY.Name);
                    string fileName = Path.GetFileName(ENTRY.Name);

                    // A directory entry has an empty file name, so the full entry name is reported
                    // instead.
                    if (OnZipFile != null) OnZipFile(fileName == "" ? ENTRY.Name : fileName);

                    string fullPath = destination + Path.DirectorySeparatorChar + directoryName;

                    // An entry such as "..\x.txt" resolves to the parent of destination, fails
                    // this test, and aborts the extraction.
                    if (!IsInsideFolder(baseFolder, destination + Path.DirectorySeparatorChar + ENTRY.Name))
                        throw new IOException("Entry is outside the destination folder: " + ENTRY.Name);

                    if (directoryName.Length > 0 && !Directory.Exists(fullPath))
                        Directory.CreateDirectory(fullPath);

                    if (fileName != String.Empty)
                    {
                        DecompressAndWriteFile(destination + Path.DirectorySeparatorChar + ENTRY.Name, inputStream);
                        NumberOfFiles++;
                    }
                }
            }
            catch (Exception ex)
            {
                if (inputStream != null)
                    inputStream.Close();
                throw new Exception("ExtractAll : " + ex.Message);
            }
            finally
            {
                if (inputStream != null)
                    inputStream.Close();
            }

            return NumberOfFiles;
        }

        private static bool IsInsideFolder(string baseFolder, string path)
        {
            return Path.GetFullPath(path).StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase);
        }

        private void DecompressAndWriteFile(string destination, ZipInputStream source)
        {
            // write uncompressed file
            FileStream uncompressedFileStream = null;
            try
            {
                // File.Create overwrites any existing file at the target path.
                uncompressedFileStream = File.Create(destination);

                byte[] data = new Byte[2048];

                while (true)
                {
                    // ZipInputStream.Read returns 0 at the end of the current entry rather than
                    // the end of the archive, so the loop stops at the entry boundary.
                    int realSize = source.Read(data, 0, data.Length);
                    if (realSize > 0)
                        uncompressedFileStream.Write(data, 0, realSize);
                    else
                        break;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (uncompressedFileStream != null)
                    uncompressedFileStream.Close();
            }
        }
    }
}
