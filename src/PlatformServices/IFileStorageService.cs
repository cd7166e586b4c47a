/*
 * Declares platform file storage operations. It covers existence checks, saving from a Stream,
 * deletion, byte reads, folder size, object serialization to and from bytes, text read and write,
 * and asset access. Several operations return a bool to report their outcome.
 */
using System.IO;

namespace QuabeRia.Apps.Common.PlatformServices
{
    public interface IFileStorageService
    {
        string GetFolderStorage();

        bool IsFileExists(string pathFile);

        /// <summary>
        /// Takes the Stream to save and a bare file name rather than a full path.
        /// </summary>
        bool SaveFile(Stream inputStream, string fileName);

        bool DeleteFile(string fileName);

        byte[] ReadFile(string filePath);

        bool IsDirectoryExists(string dirPath);

        bool DeleteFolder(string folderPath);

        long GetFolderSize(string folderPath);

        /// <summary>
        /// Pairs with DeserializeToBytes, which takes bytes and returns object, so callers must
        /// cast the result back.
        /// </summary>
        byte[] SerializeToBytes(object obj);

        object DeserializeToBytes(byte[] arBytes);

        /// <summary>
        /// Returns a string for the folder, and the name suggests it is created only when needed.
        /// </summary>
        string CreateFolderWithNameIfNeeded(string name);

        void WriteToFile(string path, string content);

        string ReadFromFile(string path);

        Stream GetAssetStream(string name, string extension);
        string PathForLocalResource(string name, string extension);
    }
}
