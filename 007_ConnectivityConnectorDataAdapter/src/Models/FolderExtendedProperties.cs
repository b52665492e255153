namespace Connectivity.Connector.DataAdapter.Acc.Models;

/// <summary>
/// Extended properties stored as Custom Attributes for Folder entities.
/// </summary>
internal class FolderExtendedProperties : ExtendedPropertiesBase
{
}
