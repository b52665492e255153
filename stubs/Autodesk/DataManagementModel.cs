// Stand-in for the maker's data-management SDK model (Autodesk.DataManagement.Model), which no
// registry serves: the JSON:API documents that the client reads and the payloads it builds.
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Autodesk.DataManagement.Model
{
    public enum FilterType
    {
        [EnumMember(Value = "folders")] Folders,
        [EnumMember(Value = "items")] Items
    }

    public enum Region
    {
        US,
        EMEA,
        AUS,
        CAN,
        DEU,
        IND,
        JPN,
        GBR
    }

    // ----- documents read from the service -----

    public class Link
    {
        public string? Href { get; set; }
    }

    public class ModelLinks
    {
        public Link? Self { get; set; }
        public Link? Webview { get; set; }
        public Link? Next { get; set; }
    }

    public class RelationshipData
    {
        public string? Type { get; set; }
        public string? Id { get; set; }
    }

    public class ResourceRelationship
    {
        public RelationshipData? Data { get; set; }
    }

    public class ResourceRelationships
    {
        public ResourceRelationship? Parent { get; set; }
        public ResourceRelationship? Tip { get; set; }
        public ResourceRelationship? Item { get; set; }
        public ResourceRelationship? Storage { get; set; }
    }

    public class ResourceAttributes
    {
        public string? Name { get; set; }
        public string? DisplayName { get; set; }
        public bool? Hidden { get; set; }
        public Region? Region { get; set; }
        public int? VersionNumber { get; set; }
    }

    /// <summary>One JSON:API resource; its "type" picks the subclass inside folder contents.</summary>
    public class ResourceData
    {
        public string? Type { get; set; }
        public string? Id { get; set; }
        public ResourceAttributes? Attributes { get; set; }
        public ResourceRelationships? Relationships { get; set; }
        public ModelLinks? Links { get; set; }
    }

    public class HubData : ResourceData { }
    public class ProjectData : ResourceData { }
    public class FolderData : ResourceData { }
    public class ItemData : ResourceData { }
    public class VersionData : ResourceData { }
    public class StorageData : ResourceData { }

    public class Document<TData>
    {
        public TData? Data { get; set; }
        public ModelLinks? Links { get; set; }
    }

    public class Hubs : Document<List<HubData>> { }
    public class Hub : Document<HubData> { }
    public class Projects : Document<List<ProjectData>> { }
    public class Project : Document<ProjectData> { }
    public class TopFolders : Document<List<FolderData>> { }
    public class Folder : Document<FolderData> { }
    public class Item : Document<ItemData> { }
    public class ItemTip : Document<VersionData> { }
    public class ModelVersion : Document<VersionData> { }
    public class CreatedVersion : Document<VersionData> { }
    public class Versions : Document<List<VersionData>> { }
    public class Storage : Document<StorageData> { }

    public class CreatedItem : Document<ItemData>
    {
        public List<VersionData>? Included { get; set; }
    }

    public class Search : Document<List<VersionData>>
    {
        public List<ItemData>? Included { get; set; }
    }

    public class FolderContents
    {
        [JsonProperty(ItemConverterType = typeof(ResourceDataConverter))]
        public List<ResourceData>? Data { get; set; }
        public ModelLinks? Links { get; set; }
    }

    internal sealed class ResourceDataConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(ResourceData);

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            var json = JObject.Load(reader);
            Type type = json.Value<string>("type") switch
            {
                "folders" => typeof(FolderData),
                "items" => typeof(ItemData),
                "versions" => typeof(VersionData),
                _ => typeof(ResourceData)
            };
            return json.ToObject(type, serializer);
        }

        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer) => throw new NotSupportedException();
    }

    // ----- payloads sent to the service -----

    public enum JsonApiVersionValue
    {
        [EnumMember(Value = "1.0")] Value10
    }

    public class JsonApiVersion
    {
        [JsonProperty("version")]
        public JsonApiVersionValue VarVersion { get; set; }
    }

    public enum TypeFolder { [EnumMember(Value = "folders")] Folders }
    public enum TypeItem { [EnumMember(Value = "items")] Items }
    public enum TypeVersion { [EnumMember(Value = "versions")] Versions }
    public enum TypeObject { [EnumMember(Value = "objects")] Objects }
    public enum TypeFolderItemsForStorage { [EnumMember(Value = "folders")] Folders }

    public class PayloadExtension
    {
        public string? Type { get; set; }
        [JsonProperty("version")]
        public string? VarVersion { get; set; }
    }

    public class PayloadAttributes
    {
        public string? Name { get; set; }
        public string? DisplayName { get; set; }
        public bool? Hidden { get; set; }
        public PayloadExtension? Extension { get; set; }
    }

    /// <summary>A resource reference; Type holds one of the Type* enums.</summary>
    public class PayloadReference
    {
        public object? Type { get; set; }
        public string? Id { get; set; }
    }

    public class PayloadRelationship
    {
        public PayloadReference? Data { get; set; }
    }

    public class PayloadRelationships
    {
        public PayloadRelationship? Parent { get; set; }
        public PayloadRelationship? Tip { get; set; }
        public PayloadRelationship? Item { get; set; }
        public PayloadRelationship? Storage { get; set; }
        public PayloadRelationship? Target { get; set; }
    }

    public class PayloadData
    {
        public object? Type { get; set; }
        public string? Id { get; set; }
        public PayloadAttributes? Attributes { get; set; }
        public PayloadRelationships? Relationships { get; set; }
    }

    public class Payload
    {
        public JsonApiVersion? Jsonapi { get; set; }
        public PayloadData? Data { get; set; }
    }

    public class FolderPayload : Payload { }
    public class FolderPayloadData : PayloadData { }
    public class FolderPayloadDataAttributes : PayloadAttributes { }
    public class FolderPayloadDataAttributesExtension : PayloadExtension { }
    public class FolderPayloadDataRelationships : PayloadRelationships { }
    public class FolderPayloadDataRelationshipsParent : PayloadRelationship { }
    public class FolderPayloadDataRelationshipsParentData : PayloadReference { }

    public class ModifyFolderPayload : Payload { }
    public class ModifyFolderPayloadData : PayloadData { }
    public class ModifyFolderPayloadDataAttributes : PayloadAttributes { }
    public class ModifyFolderPayloadDataRelationships : PayloadRelationships { }
    public class ModifyFolderPayloadDataRelationshipsParent : PayloadRelationship { }
    public class ModifyFolderPayloadDataRelationshipsParentData : PayloadReference { }

    public class ItemPayload : Payload
    {
        public List<ItemPayloadIncluded>? Included { get; set; }
    }
    public class ItemPayloadData : PayloadData { }
    public class ItemPayloadDataAttributes : PayloadAttributes { }
    public class ItemPayloadDataAttributesExtension : PayloadExtension { }
    public class ItemPayloadDataRelationships : PayloadRelationships { }
    public class ItemPayloadDataRelationshipsTip : PayloadRelationship { }
    public class ItemPayloadDataRelationshipsTipData : PayloadReference { }
    public class ItemPayloadDataRelationshipsParent : PayloadRelationship { }
    public class ItemPayloadDataRelationshipsParentData : PayloadReference { }
    public class ItemPayloadIncluded : PayloadData { }
    public class ItemPayloadIncludedAttributes : PayloadAttributes { }
    public class ItemPayloadIncludedAttributesExtension : PayloadExtension { }
    public class ItemPayloadIncludedRelationships : PayloadRelationships { }
    public class ItemPayloadIncludedRelationshipsStorage : PayloadRelationship { }
    public class ItemPayloadIncludedRelationshipsStorageData : PayloadReference { }

    public class ModifyItemPayload : Payload { }
    public class ModifyItemPayloadData : PayloadData { }
    public class ModifyItemPayloadDataAttributes : PayloadAttributes { }

    public class VersionPayload : Payload { }
    public class VersionPayloadData : PayloadData { }
    public class VersionPayloadDataAttributes : PayloadAttributes { }
    public class VersionPayloadDataAttributesExtension : PayloadExtension { }
    public class VersionPayloadDataRelationships : PayloadRelationships { }
    public class VersionPayloadDataRelationshipsItem : PayloadRelationship { }
    public class VersionPayloadDataRelationshipsItemData : PayloadReference { }
    public class VersionPayloadDataRelationshipsStorage : PayloadRelationship { }
    public class VersionPayloadDataRelationshipsStorageData : PayloadReference { }

    public class ModifyVersionPayload : Payload { }
    public class ModifyVersionPayloadData : PayloadData { }
    public class ModifyVersionPayloadDataAttributes : PayloadAttributes { }

    public class StoragePayload : Payload { }
    public class StoragePayloadData : PayloadData { }
    public class StoragePayloadDataAttributes : PayloadAttributes { }
    public class StoragePayloadDataRelationships : PayloadRelationships { }
    public class StoragePayloadDataRelationshipsTarget : PayloadRelationship { }
    public class StoragePayloadDataRelationshipsTargetData : PayloadReference { }
}
