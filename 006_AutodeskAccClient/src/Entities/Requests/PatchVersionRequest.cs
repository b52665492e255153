/*
 * Carries a new VersionName for one version; all three strings stay null until assigned.
 */
namespace Autodesk.Acc.Client.Entities.Requests
{
    public class PatchVersionRequest : BaseRequest
    {
        public string ProjectId { get; set; } = null!;
        public string VersionId { get; set; } = null!;
        public string VersionName { get; set; } = null!;
    }
}
