/*
 * Names one version by project and version id; both stay null until set.
 */
namespace Autodesk.Acc.Client.Entities.Requests
{
    public class GetVersionRequest : BaseRequest
    {
        public string ProjectId { get; set; } = null!;
        public string VersionId { get; set; } = null!;
    }
}
