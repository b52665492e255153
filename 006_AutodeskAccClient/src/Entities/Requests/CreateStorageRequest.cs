/*
 * Storage creation input, identifying the project, the folder and the file name.
 */
namespace Autodesk.Acc.Client.Entities.Requests
{
    public class CreateStorageRequest : BaseRequest
    {
        public string? ProjectId { get; set; }
        public string? FolderId { get; set; }
        public string? FileName { get; set; }
    }
}
