/*
 * Plain data holder describing one custom attribute: its numeric Id, Name and Type, plus an
 * ArrayValues list that starts empty.
 */
using System.Collections.Generic;

namespace Autodesk.Acc.Client.Entities.Objects
{
    public class CustomAttributeDefinition
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Type { get; set; }
    public List<string> ArrayValues { get; set; } = new List<string>();
}
}
