/*
 * Reads and writes a text file located by a path and a file name.
 */
namespace QuabeRia.Apps.Common.PlatformServices
{
    public interface IFileService
    {
        string ReadTextFile(string path, string fileName);
        void WriteTextFile(string path, string filename, string stringToWrite);
    }
}
