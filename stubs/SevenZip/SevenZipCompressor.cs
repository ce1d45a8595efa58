// Stand-in for SevenZipSharp (namespace SevenZip), which no registry here serves: only the member
// ZipData calls, handing the compression on to the served SharpSevenZip and its bundled 7z.dll.
namespace SevenZip
{
    public class SevenZipCompressor
    {
        /// <summary>Writes the files into one .7z archive.</summary>
        public void CompressFiles(string archiveName, params string[] fileFullNames)
        {
            new SharpSevenZip.SharpSevenZipCompressor().CompressFiles(archiveName, fileFullNames);
        }
    }
}
