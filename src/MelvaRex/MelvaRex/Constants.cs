/*
 * Shared strings: a model-name suffix and the default MongoDB id field name.
 */
namespace MelvaRex;

public static class Constants
{
    public const string MongoModelSuffix = "MongoModel";

    public const string MongoDefaultId = "_id";
}
