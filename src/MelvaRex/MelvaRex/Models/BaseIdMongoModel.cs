using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System;
using System.Text.Json.Serialization;

namespace MelvaRex.Models
{
    public abstract class BaseIdMongoModel
    {
        /// <summary>
        /// Default _id
        /// 
        /// Check here for the rules about ObjectIds:
        /// 
        /// https://mongodb.github.io/mongo-csharp-driver/2.8/reference/bson/mapping/#working-with-objectids
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        [JsonPropertyName("objectId")]
        public ObjectId Id { get; set; }

        /// <summary>
        /// Left out of JSON output but still mapped to BSON, since it has no BsonIgnore.
        /// </summary>
        [JsonIgnore]
        public bool IsValid { get; set; } = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseIdMongoModel"/> class.
        /// 
        /// If you prefer a different _id to be used when you save your model then please
        /// overwrite the Id property in the derived class, in the code where you need it.
        /// </summary>
        public BaseIdMongoModel()
        {
            // Every instance gets a fresh id, including one that is later filled from stored data.
            Id = ObjectId.GenerateNewId();
        }

        /// <summary>
        /// This method is used when adding to a suffixed named db
        /// </summary>
        public string GetCollectionName()
        {
            // Removes every case-insensitive occurrence of the suffix and then lower-cases the
            // result. For example, with a suffix "Model", the type UserModel gives "user".
            return GetType().Name.Replace(Constants.MongoModelSuffix, string.Empty, StringComparison.OrdinalIgnoreCase).ToLowerInvariant();
        }
    }
}
