/*
 * Gets a contact's picture as a stream wrapped in Result, using the inline photo text when the
 * contact has one and otherwise downloading it through the native sync service.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Http.Services;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Utils;
using System.IO;

namespace QuabeRia.Apps.Common.Services.NativeSync.Photo
{
    public class PhotoService
    {

        readonly INativeSyncService HttpNativeSyncService;

        public PhotoService(INativeSyncService httpNativeSyncService)
        {
            HttpNativeSyncService = httpNativeSyncService;
        }

        public async Task<Result> LoadPhotoIfNeeded(string folderId, ContactDetails contact, CancellationToken token)
        {
            try
            {
                // A contact without a picture gets a successful Result with a null stream.
                if (contact.HasPicture)
                {
                    if (!string.IsNullOrEmpty(contact.ContactPhoto))
                    {
                        // Inline photo text is converted by UtilsCommon.HexStringToByteArray and
                        // wrapped in a MemoryStream.
                        var decodedPhoto = UtilsCommon.HexStringToByteArray(contact.ContactPhoto);
                        var decodedPhotoStream = new MemoryStream(decodedPhoto);
                        return Result.Success(decodedPhotoStream);
                    }
                    else
                    {
                        var stream = await HttpNativeSyncService.GetContactPhoto(token, folderId, contact.UniqueId);
                        return Result.Success(stream);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, whether converting or downloading, is returned as a failed Result
                // rather than thrown.
                return Result.Failed(ex);
            }

            return Result.Success(null);
        }
    }
}
