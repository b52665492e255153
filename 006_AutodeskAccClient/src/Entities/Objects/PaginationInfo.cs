/*
 * Plain paging data: page size Limit, start Offset and a TotalResults count.
 */
namespace Autodesk.Acc.Client.Entities.Objects
{
    public class PaginationInfo
    {
        public int Limit { get; set; }
        public int Offset { get; set; }
        public int TotalResults { get; set; }
    }
}
