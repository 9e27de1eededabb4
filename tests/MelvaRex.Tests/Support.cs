/*
 * Provides the helpers that hand tests a data access layer resolved from a service collection,
 * plus the models, DTO, attribute and row type the tests read and write. Config takes the
 * connection string from an environment variable. Each call builds a new database name from a
 * GUID, so every layer from V1 or V2 starts on an empty database of its own.
 */
using System;
using MelvaRex.Models;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;

namespace MelvaRex.Tests;

/// <summary>
/// Reaches the library as a program does: registered in a service collection, on a fresh database of the test's own.
/// </summary>
internal static class Mongo
{
    /// <summary>
    /// The GUID's N format has no hyphens, so the name after the prefix holds only hex digits.
    /// </summary>
    public static MongoConfigModel Config() => new()
    {
        ConnectionString = Environment.GetEnvironmentVariable("MELVAREX_MONGO_URL"),
        DbName = "test_" + Guid.NewGuid().ToString("N")
    };

    public static IMongoDBDataAccessLayer V1() =>
        new ServiceCollection().AddMongoConnection(Config()).BuildServiceProvider().GetRequiredService<IMongoDBDataAccessLayer>();

    public static IMongoDBDataAccessLayerV2 V2() =>
        new ServiceCollection().AddMongoConnectionV2(Config()).BuildServiceProvider().GetRequiredService<IMongoDBDataAccessLayerV2>();
}

public class PersonMongoModel : BaseMongoModel
{
    public string Name { get; set; }
    public int Age { get; set; }
    public MongoDBRef CityDbRef { get; set; }
    /// <summary>
    /// City is not stored, and Include fills it from CityDbRef.
    /// </summary>
    [BsonIgnore]
    public CityMongoModel City { get; set; }
    public ObjectDbRef<CityMongoModel> Home { get; set; }
}

public class PersonDto : BaseIdMongoModel
{
    public string Name { get; set; }
}

public class CityMongoModel : BaseIdMongoModel
{
    public string Name { get; set; }
}

/// <summary>
/// Name and Stock are set through the base's Set, which lets the V2 Update see changes to them,
/// while CategoryId is a plain auto-property.
/// </summary>
public class ProductMongoModel : SimpleBaseIdMongoModel<ProductMongoModel>
{
    private string _name;
    private int _stock;

    public string Name { get => _name; set => Set(ref _name, value); }
    public int Stock { get => _stock; set => Set(ref _stock, value); }
    public string CategoryId { get; set; }
}

public class CategoryMongoModel : SimpleBaseIdMongoModel<CategoryMongoModel>
{
    public string Title { get; set; }
}

/// <summary>
/// Marks the ProductRow properties used as columns, and the table tests pass its type name to
/// ExecutePipeline.
/// </summary>
public class ColumnAttribute : Attribute
{
}

/// <summary>
/// Row type for table pages, in which Stock is not marked and the table test sees it as 0.
/// </summary>
public class ProductRow
{
    public string Id { get; set; }
    [Column]
    public string Name { get; set; }
    [Column]
    public string Category { get; set; }
    public int Stock { get; set; }
}
