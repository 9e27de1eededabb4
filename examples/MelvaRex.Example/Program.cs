// Uses MelvaRex as a program would: registers both data-access layers at start-up,
// then runs one plain flow with each against the server named by MELVAREX_MONGO_URL.
using System;
using System.Collections.Generic;
using System.Linq;
using MelvaRex;
using MelvaRex.Models;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;

// Builds one config, puts both layers in a service container, then uses the first layer with three
// people and the second with two products, printing each result set as an indented list. If
// MELVAREX_MONGO_URL is unset, GetEnvironmentVariable returns null, so ConnectionString is null.
var config = new MongoConfigModel
{
    ConnectionString = Environment.GetEnvironmentVariable("MELVAREX_MONGO_URL"),
    DbName = "melvarex_example"
};
var services = new ServiceCollection()
    .AddMongoConnection(config)
    .AddMongoConnectionV2(config)
    .BuildServiceProvider();

var dal = services.GetRequiredService<IMongoDBDataAccessLayer>();
// people[1] is Bob, the record soft-deleted below, and the two listings are printed before and
// after that call.
var people = new[] { new PersonMongoModel { Name = "Ann", Age = 31 }, new PersonMongoModel { Name = "Bob", Age = 25 }, new PersonMongoModel { Name = "Cid", Age = 40 } };
foreach (var person in people)
    dal.AddOrReplaceOne(person);
Print("V1: valid people", dal.Get<PersonMongoModel>().ToList().Select(x => $"{x.Name} ({x.Age})"));
await dal.SoftDeleteAsync(people[1]);
Print("V1: valid people after soft-deleting Bob", dal.Get<PersonMongoModel>().ToList().Select(x => $"{x.Name} ({x.Age})"));

var dalV2 = services.GetRequiredService<IMongoDBDataAccessLayerV2>();
var products = new[] { new ProductMongoModel { Name = "Pen", Stock = 4 }, new ProductMongoModel { Name = "Ink", Stock = 9 } };
foreach (var product in products)
    dalV2.Add(product);
// Pen's stock goes from 4 to 12 on the instance that was already added, and that same instance is
// then passed to Update.
products[0].Stock = 12;
dalV2.Update(products[0]);
// The stages sort by Name ascending and keep documents whose IsValid is true. nameof passes the
// string "ShowAttribute", the marker that Name and Stock carry. Page = 0 is what the printed title
// calls page 1.
var page = await dalV2.ExecutePipeline<ProductMongoModel, ProductMongoModel>(
    new BsonDocument("$sort", new BsonDocument("Name", 1)),
    new BsonDocument("$match", new BsonDocument("IsValid", true)),
    nameof(ShowAttribute),
    new ProductSearch { Page = 0, PageSize = 10 });
Print($"V2: page 1 of products after Pen's stock went to 12 ({page.TotalItems} in all)", page.Items.Select(x => $"{x.Name}: {x.Stock}"));

// Writes the title, then each line after two spaces; an empty sequence prints the title alone.
static void Print(string title, IEnumerable<string> lines)
{
    Console.WriteLine(title);
    foreach (var line in lines)
        Console.WriteLine("  " + line);
}

public class PersonMongoModel : BaseMongoModel
{
    public string Name { get; set; }
    public int Age { get; set; }
}

/// <summary>
/// An empty marker attribute; C# lets [Show] refer to it by dropping the Attribute suffix.
/// </summary>
public class ShowAttribute : Attribute
{
}

public class ProductMongoModel : SimpleBaseIdMongoModel<ProductMongoModel>
{
    private string _name;
    private int _stock;

    [Show]
    public string Name { get => _name; set => Set(ref _name, value); }
    [Show]
    public int Stock { get => _stock; set => Set(ref _stock, value); }
}

public class ProductSearch : TableSearchModel
{
}
