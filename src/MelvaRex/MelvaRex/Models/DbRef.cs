/*
 * Pairs a stored MongoDB reference with a resolved value that serialization skips.
 */
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;

namespace MelvaRex.Models;

public class ObjectDbRef<T>
{
    public MongoDBRef DbRef { get; set; }
    [BsonIgnore]
    public T Value { get; set; }
}
