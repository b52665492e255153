/*
 * Reports a failed item lookup. The given id becomes the base entity master id, which FileMasterId
 * reads back, and it also appears in the message.
 */
using System;
using Autodesk.Vault.Connector.Extensibility.Models;

namespace Connectivity.Connector.DataAdapter.Acc
{
    /// <summary>
    /// Domain-specific item lookup failure for ACC adapter exceptions.
    /// </summary>
    public class AccItemNotFoundException : EntityNotFoundException
    {
        public string FileMasterId => EntityMasterId;

        public AccItemNotFoundException(string fileMasterId, Exception innerException)
            : base(fileMasterId, $"Forma item '{fileMasterId}' was not found.", innerException)
        {
        }
    }
}
