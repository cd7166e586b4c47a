/*
 * Reads public-folder data: a single folder, its subfolders and its permissions. Each is one GET
 * with the token captured at construction, deserialized into Folder or ExchangeFolderPermission
 * models, with no error handling of its own.
 */
using QuabeRia.Apps.Common.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QuabeRia.Apps.Common.Http.Services.Soltenor
{
    public sealed class PublicFoldersService : IPublicFoldersService
    {
        private string _token;
        private string publicFolderGetQuery = "publicfolders/getfolder/{0}";
        /// <summary>
        /// Unlike the other two templates, this path has no publicfolders prefix; folder X gives
        /// getsubfolders/X.
        /// </summary>
        private string getSubFoldersGetQuery = "getsubfolders/{0}";
        private string getFolderPermissionsQuery = "publicFolders/{0}/getfolderpermissions";

        public PublicFoldersService(string token)
        {
            _token = token;
        }

        public async Task<IEnumerable<Folder>> PublicFolders(CancellationToken cancelToken, string folderId)
        {
            var queryRequest = string.Format(getSubFoldersGetQuery, folderId);
            var client = new QuabeRiaApiClient(queryRequest, _token);
            // Deserialized straight into a sequence of Folder; nothing here catches failures, so
            // they reach the caller.
            return await client.RequestGet<IEnumerable<Folder>>(cancelToken);
        }

        public async Task<ExchangeFolderPermission> GetFolderPermissions(CancellationToken cancelToken, string folderId)
        {
            var queryRequest = string.Format(getFolderPermissionsQuery, folderId);
            var client = new QuabeRiaApiClient(queryRequest, _token);
            return await client.RequestGet<ExchangeFolderPermission>(cancelToken);
        }

        public async Task<Folder> PublicFolder(CancellationToken cancelToken, string folderId)
        {
            var queryRequest = string.Format(publicFolderGetQuery, folderId);
            var client = new QuabeRiaApiClient(queryRequest, _token);
            return await client.RequestGet<Folder>(cancelToken);
        }
    }
}
