using MongoDB.Bson.Serialization.Attributes;
using System;
using System.Diagnostics;
using System.Text.Json.Serialization;

namespace MelvaRex.Models
{
    /// <summary>
    /// Represents a base class for MongoDB models, providing common properties for managing document lifecycle.
    /// This class is intended to be inherited by all models that require CRUD operations in MongoDB.
    /// </summary>
    /// <remarks>
    /// - Ensure derived classes are properly decorated with serialization attributes as needed.
    /// - Use this base class to maintain consistency across different MongoDB models.
    /// 
    /// Example usage:
    /// <code>
    /// public class UserModel : BaseMongoModel
    /// {
    ///     public string Username { get; set; }
    ///     public string Email { get; set; }
    /// }
    /// </code>
    /// </remarks>
    public class BaseMongoModel : BaseIdMongoModel
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private DateTime? _updatedAt = null;
        [JsonIgnore]
        public DateTime? UpdatedAt
        {
            get => _updatedAt;
            set => _updatedAt = value;
        }

        [JsonIgnore]
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }
}
