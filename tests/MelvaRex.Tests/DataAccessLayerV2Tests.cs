/*
 * Exercises the version-two data access layer, whose models use string ids, against a fresh
 * database per test. Add and Replace report success as booleans, and Update writes either the
 * changes recorded by the model's setters or an explicit update definition. Deletes come in soft
 * and hard forms. Stored reads a product back from the database by id, so the assertions check
 * stored values rather than objects in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Driver;
using Xunit;

namespace MelvaRex.Tests;

public class DataAccessLayerV2Tests
{
    private readonly IMongoDBDataAccessLayerV2 _dal = Mongo.V2();

    /// <summary>
    /// The filter is on the string Id, and SingleOrDefault gives null once the product is gone.
    /// </summary>
    private ProductMongoModel Stored(string id) => _dal.Get<ProductMongoModel>(x => x.Id == id).SingleOrDefault();

    private ProductMongoModel[] AddProducts()
    {
        var products = new[] { new ProductMongoModel { Name = "Pen", Stock = 1 }, new ProductMongoModel { Name = "Ink", Stock = 2 } };
        foreach (var product in products)
            Assert.True(_dal.Add(product));
        return products;
    }

    [Fact]
    public void AddRefusesAnExistingIdAndReplaceNeedsOne()
    {
        var products = AddProducts();

        // Add gives false when the id is already stored, and Replace gives true for a stored id
        // but false for a new product that matches nothing.
        Assert.False(_dal.Add(new ProductMongoModel { Id = products[0].Id, Name = "Copy" }));
        Assert.True(_dal.Replace(new ProductMongoModel { Id = products[0].Id, Name = "Pencil", Stock = 3 }));
        Assert.False(_dal.Replace(new ProductMongoModel { Name = "Nowhere" }));

        var pencil = Stored(products[0].Id);
        Assert.Equal(("Pencil", 3), (pencil.Name, pencil.Stock));
        // Replace sets UpdatedAt.
        Assert.NotNull(pencil.UpdatedAt);
        // Pencil now has stock 3 and Ink 2, so both pass Stock > 0.
        Assert.Equal(new[] { "Ink", "Pencil" }, _dal.Get<ProductMongoModel>(x => x.Stock > 0).ToList().Select(x => x.Name).OrderBy(x => x));
    }

    [Fact]
    public void UpdateWritesTheTrackedChangesThenClearsThem()
    {
        var products = AddProducts();
        var pen = products[0];

        // Setting Stock through its setter lets Update write the change, which modifies one
        // document.
        pen.Stock = 5;
        Assert.Equal(1, _dal.Update(pen).ModifiedCount);
        Assert.Equal(5, Stored(pen.Id).Stock);
        Assert.NotNull(Stored(pen.Id).UpdatedAt);

        // The definition renames the stored product while the pen in memory still says Pen.
        _dal.Update(pen.Id, Builders<ProductMongoModel>.Update.Set(x => x.Name, "Pencil"));
        // This Update leaves Pencil in place, so it sends only what the setters recorded and not
        // the whole object.
        _dal.Update(pen);
        Assert.Equal(("Pencil", 5), (Stored(pen.Id).Name, Stored(pen.Id).Stock));
        // Ink is untouched by either update.
        Assert.Equal(("Ink", 2), (Stored(products[1].Id).Name, Stored(products[1].Id).Stock));
    }

    [Fact]
    public void UpdateWithADefinitionWritesItAndUpdatedAt()
    {
        var products = AddProducts();

        // Update takes the model or its string id together with a definition, and each call
        // modifies one document.
        Assert.Equal(1, _dal.Update(products[0], Builders<ProductMongoModel>.Update.Set(x => x.Stock, 7)).ModifiedCount);
        Assert.Equal(1, _dal.Update(products[1].Id, Builders<ProductMongoModel>.Update.Inc(x => x.Stock, 10)).ModifiedCount);
        // A blank id gives null instead of a result.
        Assert.Null(_dal.Update(" ", Builders<ProductMongoModel>.Update.Inc(x => x.Stock, 10)));

        // Pen is set to 7, and Ink's 2 plus 10 gives 12.
        Assert.Equal(new[] { 7, 12 }, products.Select(x => Stored(x.Id).Stock));
        Assert.All(products, x => Assert.NotNull(Stored(x.Id).UpdatedAt));
    }

    [Fact]
    public async Task SoftDeleteInvalidatesAndHardDeleteRemoves()
    {
        var products = AddProducts();
        // Each call adds two products, so four exist.
        var more = AddProducts();

        Assert.Equal(1, _dal.SoftDelete<ProductMongoModel>(products[0].Id).ModifiedCount);
        Assert.True(await _dal.HardDelete<ProductMongoModel>(products[1].Id));
        // The second delete of the same id finds nothing and gives false.
        Assert.False(await _dal.HardDelete<ProductMongoModel>(products[1].Id));
        // HardDelete also takes a sequence of ids, and an empty list gives false.
        Assert.True(await _dal.HardDelete<ProductMongoModel>(more.Select(x => x.Id)));
        Assert.False(await _dal.HardDelete<ProductMongoModel>(new List<string>()));

        // Get with x => true still finds the soft-deleted Pen, and it carries IsValid false.
        var left = Assert.Single(_dal.Get<ProductMongoModel>(x => true).ToList());
        Assert.Equal(products[0].Id, left.Id);
        Assert.False(left.IsValid);
    }

    [Fact]
    public void AddMultipleInsertsAndUpsertDocumentsReplacesOrInserts()
    {
        var products = new[] { new ProductMongoModel { Name = "Pen", Stock = 1 }, new ProductMongoModel { Name = "Ink", Stock = 2 } };
        _dal.AddMultiple(products);

        // The Id filter replaces Pen with stock 9 and inserts Cap, which matches nothing.
        _dal.UpsertDocuments(new[] { new ProductMongoModel { Id = products[0].Id, Name = "Pen", Stock = 9 }, new ProductMongoModel { Name = "Cap", Stock = 3 } },
            x => Builders<ProductMongoModel>.Filter.Eq(p => p.Id, x.Id));
        // Without a filter, the upsert matches on Id and sets Ink to 5.
        _dal.UpsertDocuments(new[] { new ProductMongoModel { Id = products[1].Id, Name = "Ink", Stock = 5 } });

        var stored = _dal.Get<ProductMongoModel>(x => true).ToList().OrderBy(x => x.Name).ToList();
        Assert.Equal(new[] { "Cap", "Ink", "Pen" }, stored.Select(x => x.Name));
        Assert.Equal(new[] { 3, 5, 9 }, stored.Select(x => x.Stock));

        var ann = new PersonMongoModel { Name = "Ann", Age = 31 };
        _dal.UpsertDocuments(new[] { ann });
        // For a person, the name-filtered upsert replaces Ann, and the raw Set read shows one
        // document with her first id and age 32.
        _dal.UpsertDocuments(new[] { new PersonMongoModel { Name = "Ann", Age = 32 } }, x => Builders<PersonMongoModel>.Filter.Eq(p => p.Name, x.Name));
        Assert.Equal((ann.Id, 32), _dal.Set<PersonMongoModel>().Find(x => true).ToList().Select(x => (x.Id, x.Age)).Single());
    }
}
