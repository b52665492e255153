namespace Connectivity.Connector.DataAdapter.Acc.Models;

/// <summary>
/// Generic paging wrapper for ACC paginated API responses.
/// </summary>
/// <typeparam name="T">The type of items in the paginated result.</typeparam>
internal class PagedResult<T>
{
    /// <summary>
    /// Gets or sets the items in this page.
    /// </summary>
    public List<T> Items { get; set; } = [];

    /// <summary>
    /// Gets or sets a value indicating whether there is a next page.
    /// </summary>
    public bool HasNextPage { get; set; }
}
