using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using System;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace MelvaRex.Models;

/// <summary>
/// Represents a lightweight base class for MongoDB models, including tracking changes and managing update definitions.
/// This class is designed for use with MongoDB and includes methods for setting fields and handling update operations.
/// </summary>
/// <typeparam name="TModel">The type of the model that inherits from this class.</typeparam>
/// <remarks>
/// - Use this class when you need a lightweight base model for MongoDB documents.
/// - Ensure the derived class implements correct MongoDB serialization attributes as needed.
/// 
/// Example usage:
/// <code>
/// public class UserModel : SimpleBaseIdMongoModel<UserModel>
/// {
///     public string Username { get; set; }
///     public string Email { get; set; }
/// }
/// </code>
/// </remarks>
public abstract class SimpleBaseIdMongoModel<TModel> where TModel : SimpleBaseIdMongoModel<TModel>
{
    [BsonId]
    public string Id { get; set; }
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private DateTime? _updatedAt = null;
    [JsonIgnore]
    public DateTime? UpdatedAt
    {
        get => _updatedAt;
        set => _updatedAt = value;
    }
    /// <summary>
    /// The start value is evaluated once per instance, so UpdatedAt holds the object's creation
    /// time, not the time the update runs.
    /// </summary>
    [BsonIgnore]
    [JsonIgnore]
    public UpdateDefinition<TModel> UpdateDefinition { get; set; }  = Builders<TModel>.Update.Set(x => x.UpdatedAt, DateTime.UtcNow);

    public bool IsValid { get; set; } = true;

    public SimpleBaseIdMongoModel()
    {
        Id = ObjectId.GenerateNewId().ToString();
    }

    public string GetCollectionName()
    {
        return GetType().Name.Replace(Constants.MongoModelSuffix, string.Empty, StringComparison.OrdinalIgnoreCase).ToLowerInvariant();
    }
    /// <summary>
    /// The caller's member name becomes the field name, so call this only from a property setter
    /// whose name matches the stored element name. Each call appends another Set to the accumulated
    /// update.
    /// </summary>
    public void Set<T>(ref T field, T value, [CallerMemberName] string expName = null)
    {
        field = value;
        UpdateDefinition = UpdateDefinition.Set((FieldDefinition<TModel, T>)expName, value);
    }

}
