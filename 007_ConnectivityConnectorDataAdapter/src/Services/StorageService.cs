/*
 * Wraps the ACC client's storage calls. CreateStorageAndUpload reserves a storage location in a
 * folder, then uploads the stream to it, and returns a StorageInfo whose Id is the storage urn
 * that item and version creation later reference. GetSignedDownloadUrlAsync asks the client for a
 * signed download URL for an existing storage urn. ItemService passes its instance on to the
 * VersionService it builds, so both use the same upload path.
 */
using Autodesk.Acc.Client;
using Autodesk.Acc.Client.Entities.Objects;
using Autodesk.Acc.Client.Entities.Requests;
using Autodesk.Vault.Connector.Common.Extensions;

using Microsoft.Extensions.Logging;

namespace Connectivity.Connector.DataAdapter.Acc.Services;

/// <summary>
/// Service for handling storage and file upload operations.
/// </summary>
internal class StorageService
{
    private readonly IClient _client;
    private readonly ILogger _logger;

    public StorageService(IClient client, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(logger);

        _client = client;
        _logger = logger;
    }

    /// <summary>
    /// Creates storage and uploads a file.
    /// </summary>
    public async Task<StorageInfo> CreateStorageAndUpload(
        string projectId,
        string folderId,
        string fileName,
        Stream sourceToUpload)
    {
        // The storage location must exist before the upload, because the upload targets its Id. A
        // null result therefore throws before the stream is sent.
        var storageInfo = await _client.CreateStorage(
            new CreateStorageRequest
            {
                ProjectId = projectId,
                FolderId = folderId,
                FileName = fileName
            });

        if (storageInfo == null)
        {
            throw new InvalidOperationException($"CreateStorage returned no data for file '{fileName}' in folder '{folderId}'.");
        }

        await _client.UploadObject(
            new UploadObjectRequest
            {
                StorageUrn = storageInfo.Id!,  // storageInfo.Id is the urn from CreateStorage
                SourceToUpload = sourceToUpload
            });

        _logger.LogAppEvent(LogLevel.Information, "Created storage and uploaded file '{FileName}' - StorageUrn: {StorageUrn}", fileName, storageInfo.Id);

        return storageInfo;
    }

    /// <summary>
    /// Gets a signed URL for downloading a file.
    /// </summary>
    /// <param name="storageUrn">Storage URN.</param>
    /// <returns>Signed download URL.</returns>
    public async Task<string> GetSignedDownloadUrlAsync(string storageUrn)
    {
        var request = new GetSignedDownloadUrlRequest
        {
            StorageUrn = storageUrn
        };
        // The storage urn is forwarded unchecked, and the client's returned URL is passed back as
        // is.
        return await _client.GetSignedDownloadUrl(request);
    }
}
