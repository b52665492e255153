/*
 * Reports a name clash when an item is created. It keeps the folder id and file name separately,
 * and passes "folderId/fileName" (for example "f1/a.dwg") to the base class as the entity key.
 */
using System;
using Autodesk.Vault.Connector.Extensibility.Models;

namespace Connectivity.Connector.DataAdapter.Acc
{
    /// <summary>
    /// Domain-specific duplicate (folder + file name) for ACC adapter.
    /// </summary>
    public class AccItemAlreadyExistsException : EntityAlreadyExistsException
    {
        public string FolderId { get; }

        public string FileName { get; }

        public AccItemAlreadyExistsException(string folderId, string fileName, Exception innerException)
            : base($"{folderId}/{fileName}", $"An item with name '{fileName}' already exists in folder '{folderId}'.", innerException)
        {
            FolderId = folderId;
            FileName = fileName;
        }
    }
}
