/*
 * Request for several folders of one project, identified by Ids, Urns or both; both lists start
 * empty.
 */
using System.Collections.Generic;

namespace Autodesk.Acc.Client.Entities.Requests.Folders
{
    public class BatchGetFoldersRequest : BaseRequest
    {
        /// <summary>
        /// required means every object initializer must set ProjectId.
        /// </summary>
        public required string ProjectId { get; set; }

        public List<string> Ids { get; set; } = new List<string>();

        public List<string> Urns { get; set; } = new List<string>();
    }
}
