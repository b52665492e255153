/*
 * Plain data holder for one custom attribute value; Value is held as object, so its runtime type
 * must be checked before use.
 */
namespace Autodesk.Acc.Client.Entities.Objects
{
    public class CustomAttributeValue
    {
        public int Id { get; set; }
        public string? Type { get; set; }
        public string? Name { get; set; }
        public object? Value { get; set; }
    }
}
