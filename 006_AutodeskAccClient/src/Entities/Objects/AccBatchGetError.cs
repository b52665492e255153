/*
 * Plain data holder for one batch lookup error: the Urn or Id involved, plus Code, Title and
 * Detail text.
 */
namespace Autodesk.Acc.Client.Entities.Objects
{
    public class AccBatchGetError
    {
        public string? Urn { get; set; }
        public string? Id { get; set; }
        public string? Code { get; set; }
        public string? Title { get; set; }
        public string? Detail { get; set; }
    }
}
