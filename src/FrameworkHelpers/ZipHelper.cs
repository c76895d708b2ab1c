using System.IO;
using System.IO.Compression;

namespace Brarovo.Front.Api.UzFiscalModuleDalvobex.FrameworkHelpers
{
    public static class ZipHelper
    {
        /// <summary>
        /// Packs one file into an archive. The file is read with sharing, so a database that is
        /// open can be packed. A null entryName takes the file's name; append adds to an existing
        /// archive instead of replacing it; deleteFile removes the file once it is packed.
        /// </summary>
        public static void ZipFile(string archiveFileName, string fileName, string entryName, bool append, bool deleteFile)
        {
            using (var archiveStream = new FileStream(archiveFileName, append ? FileMode.OpenOrCreate : FileMode.Create))
            using (var archive = new ZipArchive(archiveStream, append ? ZipArchiveMode.Update : ZipArchiveMode.Create))
            using (var source = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var entry = archive.CreateEntry(entryName ?? Path.GetFileName(fileName)).Open())
            {
                source.CopyTo(entry);
            }

            if (deleteFile)
            {
                File.Delete(fileName);
            }
        }
    }
}
