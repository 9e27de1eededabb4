/*
 * Checks the helpers that build MongoDB DBRefs to model collections and resolve them back, on a
 * fresh database per test. Each reference carries the collection name derived from the model type.
 * Fetching works from a reference, an ObjectId or a set of either. Include and IncludeRef load the
 * referenced city into a person, for a single person or a list.
 */
using System.Collections.Generic;
using System.Linq;
using MelvaRex.Models;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;

namespace MelvaRex.Tests;

public class ReferenceTests
{
    private readonly IMongoDBDataAccessLayer _dal = Mongo.V1();

    private (CityMongoModel Rome, CityMongoModel Oslo) AddCities()
    {
        var rome = new CityMongoModel { Name = "Rome" };
        var oslo = new CityMongoModel { Name = "Oslo" };
        // The cities are inserted through the driver collection, and the returned objects carry
        // the ids used to build references.
        _dal.Set<CityMongoModel>().InsertMany(new[] { rome, oslo });
        return (rome, oslo);
    }

    [Fact]
    public void DbRefsNameTheModelsCollectionAndFetchItsDocuments()
    {
        var (rome, oslo) = AddCities();
        var db = _dal.CurrentDatabase;
        var refs = new List<MongoDBRef>();
        // NewDBRef on a list appends a reference, but with a null id nothing is appended, so the
        // list ends with one entry.
        refs.NewDBRef<CityMongoModel>(rome.Id);
        refs.NewDBRef<CityMongoModel>(null);
        // NewDBRef also works directly on an ObjectId and returns the reference.
        var osloRef = oslo.Id.NewDBRef<CityMongoModel>();

        Assert.Equal("city", Assert.Single(refs).CollectionName);
        Assert.Equal("city", osloRef.CollectionName);
        Assert.Equal("Rome", refs[0].FetchDBRefAs<CityMongoModel>(db).Single().Name);
        // FetchDBRefAs on a list returns a sequence, while on a single ObjectId it returns one
        // document.
        Assert.Equal("Oslo", oslo.Id.FetchDBRefAs<CityMongoModel>(db).Name);
        Assert.Equal(2, new HashSet<MongoDBRef> { refs[0], osloRef }.FetchDBRefAs<CityMongoModel>(db).Count);
        Assert.Equal(new[] { "Oslo", "Rome" }, new HashSet<ObjectId> { rome.Id, oslo.Id }.FetchDBRefAs<CityMongoModel>(db).Select(x => x.Name).OrderBy(x => x));
        Assert.Equal("Rome", rome.Id.SingleOrDefault<CityMongoModel>(db).Name);
        // An unused id gives null from SingleOrDefault.
        Assert.Null(ObjectId.GenerateNewId().SingleOrDefault<CityMongoModel>(db));
    }

    [Fact]
    public void IncludeAndIncludeRefFillTheReferencedModel()
    {
        var (rome, oslo) = AddCities();
        _dal.AddOrReplaceOne(new PersonMongoModel
        {
            Name = "Ann",
            CityDbRef = rome.Id.NewDBRef<CityMongoModel>(),
            Home = new ObjectDbRef<CityMongoModel> { DbRef = oslo.Id.NewDBRef<CityMongoModel>() }
        });
        _dal.AddOrReplaceOne(new PersonMongoModel
        {
            Name = "Bob",
            CityDbRef = oslo.Id.NewDBRef<CityMongoModel>(),
            Home = new ObjectDbRef<CityMongoModel> { DbRef = rome.Id.NewDBRef<CityMongoModel>() }
        });

        // Include fills the unstored City from CityDbRef, and IncludeRef fills Home.Value from its
        // DbRef, both reading through the given layer.
        var ann = _dal.Get<PersonMongoModel>(x => x.Name == "Ann").FirstOrDefault().Include(x => x.City, _dal).IncludeRef(x => x.Home, _dal);
        // Sorted by name, the page holds Ann then Bob, and the list forms of Include and
        // IncludeRef fill each person.
        var people = _dal.Get<PersonMongoModel>().SkipAndTake(x => x.Name, 0, 2).ToList().Include(x => x.City, _dal).IncludeRef(x => x.Home, _dal);

        Assert.Equal(("Rome", "Oslo"), (ann.City.Name, ann.Home.Value.Name));
        Assert.Equal(new[] { "Rome", "Oslo" }, people.Select(x => x.City.Name));
        Assert.Equal(new[] { "Oslo", "Rome" }, people.Select(x => x.Home.Value.Name));
    }
}
