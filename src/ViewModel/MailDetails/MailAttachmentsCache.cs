/*
 * Maps each mail attachment to a file path under the user directory, then checks for, saves or
 * deletes that file through the app's file storage service. Every public operation goes through
 * PathFor. PathFor keeps only the last segment of the attachment name and limits the lengths of
 * the name and the extension. It then puts the file in a folder named from the attachment Id. The
 * full path must lie inside the user directory, or MailDetailsAttachmentException is thrown before
 * any storage call.
 */
using QuabeRia.Apps.Common.Models.MailRelated;
using QuabeRia.Apps.Common.Services;
using QuabeRia.Apps.Common.Utils;
using System;
using System.Collections.Concurrent;
using System.IO;
using Xamarin.Essentials;

namespace QuabeRia.Apps.Common.ViewModel.MailDetails
{
    public class MailAttachmentsCache
    {
        const int MaxPathLength = 254;

        public string PathFor(MailAttachment attachment)
        {
            // Backslashes become slashes first, so directory parts in either form are removed and
            // only the last segment remains. A missing name counts as empty.
            var attachmentName = Path.GetFileName((attachment.Name ?? "").Replace('\\', '/'));
            // The last dot splits the name, so "a.tar.gz" becomes the name "a.tar" and the
            // extension "gz". A leading dot, as in ".bashrc", gives an empty name part.
            var index = attachmentName.LastIndexOf(".", StringComparison.Ordinal);
            var fileName = attachmentName.First(MaxPathLength);
            if (index != -1)
            {
                var extension = attachmentName.Substring(index + 1).ToLower();
                var name = attachmentName.Substring(0, index);
                // The length given for the name part leaves room for the dot and the lower-cased
                // extension. With a three-letter extension it is 254 - 3 - 1 = 250.
                fileName = $"{name.First(MaxPathLength - extension.Length - 1)}.{extension}";
            }

            var userDirectory = UtilsCommon.GetUserDirectoryPath();
            // The Id folder keeps attachments with the same file name in separate places.
            var path = $"{ userDirectory}/{attachment.Id.Last(MaxPathLength)}/{fileName}";
            EnsureInsideDirectory(path, userDirectory);

            return path;
        }

        private static void EnsureInsideDirectory(string path, string directory)
        {
            // Appending "/" and then trimming leaves exactly one trailing separator, so a sibling
            // directory such as "user2" does not pass as being inside "user".
            var baseDirectory = Path.GetFullPath(directory + "/")
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            if (!fullPath.StartsWith(baseDirectory, StringComparison.Ordinal))
            {
                throw new MailDetailsAttachmentException { Description = "Invalid attachment file name." };
            }
        }

        public bool HasAttachment(MailAttachment attachment)
        {
            var path = PathFor(attachment);

            return App.CurrentApp.FileStorageService.IsFileExists(path);
        }

        public void StoreAttachment(Stream binary, MailAttachment attachment)
        {
            var path = PathFor(attachment);

            App.CurrentApp.FileStorageService.SaveFile(binary,path);
        }

        public void RemoveAttachment(MailAttachment attachment)
        {

            var path = PathFor(attachment);

            App.CurrentApp.FileStorageService.DeleteFile(path);
        }
    }


    /// <summary>
    /// The error text is carried in the Description field rather than in the exception's Message.
    /// </summary>
    public class MailDetailsAttachmentException : Exception
    {
        public string Description;
    }
}
