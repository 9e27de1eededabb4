/*
 * Exercises the version-one data access layer against a live database. The tests cover default
 * filtering to valid documents, projections, insert-or-replace by id, key or filter, and inserts
 * and upserts keyed by caller-built filters. They also cover soft and hard deletes, duplicate
 * counting and raw aggregation. xUnit creates one class instance per test, so each test gets a new
 * layer on a fresh database through _dal, and the people from AddPeople never carry over. Most
 * counts asserted here follow from the four people AddPeople writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;

namespace MelvaRex.Tests;

public class DataAccessLayerTests
{
    private readonly IMongoDBDataAccessLayer _dal = Mongo.V1();

    private PersonMongoModel[] AddPeople()
    {
        // Two people share the name Ann and Cid alone has IsValid false, so default reads see
        // three of the four.
        var people = new[]
        {
            new PersonMongoModel { Name = "Ann", Age = 31 },
            new PersonMongoModel { Name = "Bob", Age = 25 },
            new PersonMongoModel { Name = "Cid", Age = 40, IsValid = false },
            new PersonMongoModel { Name = "Ann", Age = 52 }
        };
        foreach (var person in people)
            _dal.AddOrReplaceOne(person);
        return people;
    }

    [Fact]
    public async Task ReadsGiveValidDocumentsByDefault()
    {
        var people = AddPeople();

        // With no arguments, Get hides Cid, while onlyValid false returns all four.
        Assert.Equal(3, _dal.Get<PersonMongoModel>().ToList().Count);
        Assert.Equal(4, _dal.Get<PersonMongoModel>(onlyValid: false).ToList().Count);
        // Age > 30 matches Ann 31, Ann 52 and Cid 40, but Cid is invalid, which leaves 31 and 52.
        Assert.Equal(new[] { 31, 52 }, _dal.Get<PersonMongoModel>(x => x.Age > 30).ToList().Select(x => x.Age).OrderBy(x => x));
        // GetOne accepts the id as a string as well as an ObjectId.
        Assert.Equal("Bob", _dal.GetOne<PersonMongoModel>(people[1].Id.ToString()).Name);
        // Cid is stored but invalid, so GetOne by his id gives null.
        Assert.Null(_dal.GetOne<PersonMongoModel>(people[2].Id));
        Assert.Equal(people[1].Id, _dal.GetIdIfExists<PersonMongoModel>(x => x.Name == "Bob"));
        // When nothing valid matches, GetIdIfExists returns ObjectId.Empty rather than null.
        Assert.Equal(ObjectId.Empty, _dal.GetIdIfExists<PersonMongoModel>(x => x.Name == "Cid"));
        Assert.Equal(3, (await _dal.GetAsync<PersonMongoModel>().ToListAsync()).Count);
        // Passing onlyValid false lets the async read reach the invalid Cid.
        Assert.Equal(40, (await _dal.GetAsync<PersonMongoModel>(x => x.Name == "Cid", onlyValid: false).FirstOrDefaultAsync()).Age);
        // Sorted by age, the valid ages are 25, 31 and 52, so skipping 1 and taking 2 leaves 31
        // and 52.
        Assert.Equal(new[] { 31, 52 }, _dal.Get<PersonMongoModel>().SkipAndTake(x => x.Age, 1, 2).ToList().Select(x => x.Age));
    }

    [Fact]
    public void ProjectionToADtoGivesOnlyItsFields()
    {
        AddPeople();

        // Passing a PersonDto instance projects each valid person to the DTO type.
        var names = _dal.Get<PersonMongoModel>().ToList(new PersonDto());
        var bob = _dal.Get<PersonMongoModel>(x => x.Age < 30).FirstOrDefault(new PersonDto());

        Assert.Equal(new[] { "Ann", "Ann", "Bob" }, names.Select(x => x.Name).OrderBy(x => x));
        Assert.Equal("Bob", bob.Name);
        // No one is older than 99, so the projected FirstOrDefault gives null.
        Assert.Null(_dal.Get<PersonMongoModel>(x => x.Age > 99).FirstOrDefault(new PersonDto()));
        // Projecting to the model type itself still returns the three valid people.
        Assert.Equal(3, _dal.Get<PersonMongoModel>().ToList(new PersonMongoModel()).Count);
    }

    [Fact]
    public void AddOrReplaceOneInsertsOrReplacesByIdKeyOrFilter()
    {
        var ann = new PersonMongoModel { Name = "Ann" };
        var bob = new PersonMongoModel { Name = "Bob" };
        // Nothing has these ids yet, so both calls insert, and a key that is no ObjectId still
        // stores Bob.
        _dal.AddOrReplaceOne(ann, ann.Id);
        _dal.AddOrReplaceOne(bob, "no object id");
        // An insert leaves UpdatedAt null.
        Assert.Null(_dal.GetOne<PersonMongoModel>(ann.Id).UpdatedAt);

        ann.Age = 31;
        // A second write with the same id replaces the stored document, and the replace sets
        // UpdatedAt.
        _dal.AddOrReplaceOne(ann, ann.Id);
        bob.Age = 25;
        _dal.AddOrReplaceOne(bob, bob.Id.ToString());
        // This dictionary is a filter keyed by field name, and Name Ann matches, so Ann is
        // replaced with age 32.
        _dal.AddOrReplaceOne(new PersonMongoModel { Id = ann.Id, Name = "Ann", Age = 32 }, new Dictionary<string, object> { { "Name", "Ann" } });
        // No Cid matches the filter, so he is inserted, and as an insert he keeps UpdatedAt null.
        _dal.AddOrReplaceOne(new PersonMongoModel { Name = "Cid" }, new Dictionary<string, object> { { "Name", "Cid" } });

        var stored = _dal.Get<PersonMongoModel>().ToList().OrderBy(x => x.Name).ToList();
        Assert.Equal(new[] { "Ann", "Bob", "Cid" }, stored.Select(x => x.Name));
        // Sorted by name, Ann ends at 32 from the dictionary replace, Bob at 25 from the string-id
        // replace, and Cid at 0 because his Age was never set.
        Assert.Equal(new[] { 32, 25, 0 }, stored.Select(x => x.Age));
        Assert.NotNull(stored[0].UpdatedAt);
        Assert.NotNull(stored[1].UpdatedAt);
        Assert.Null(stored[2].UpdatedAt);
    }

    [Fact]
    public void InsertDocumentReturnsTheStoredOneWhenItsFilterMatches()
    {
        // The factory builds a Name equality filter from the candidate, which InsertDocument uses
        // to look for an existing match.
        Func<CityMongoModel, FilterDefinition<CityMongoModel>> byName = x => Builders<CityMongoModel>.Filter.Eq(c => c.Name, x.Name);
        var rome = new CityMongoModel { Name = "Rome" };

        // No Rome is stored yet, so the given instance is stored and returned.
        Assert.Same(rome, _dal.InsertDocument(rome, x => byName(x)));
        // A second Rome matches the filter, so the stored one comes back with the first Rome's id.
        Assert.Equal(rome.Id, _dal.InsertDocument(new CityMongoModel { Name = "Rome" }, x => byName(x)).Id);
        _dal.InsertDocument(new CityMongoModel { Name = "Oslo" }, x => byName(x));
        // A null document gives null.
        Assert.Null(_dal.InsertDocument<CityMongoModel>(null, x => byName(x)));

        // Only two cities exist, so the duplicate Rome was not written.
        Assert.Equal(new[] { "Oslo", "Rome" }, _dal.Get<CityMongoModel>().ToList().Select(x => x.Name).OrderBy(x => x));
    }

    [Fact]
    public void UpsertDocumentsReplacesMatchesAndInsertsTheRest()
    {
        var rome = new CityMongoModel { Name = "Rome" };
        _dal.InsertDocument(rome, x => Builders<CityMongoModel>.Filter.Eq(c => c.Id, x.Id));

        // The name filter replaces the stored Rome and inserts Oslo, and the stored Rome keeps its
        // original id.
        _dal.UpsertDocuments(new[] { new CityMongoModel { Name = "Rome" }, new CityMongoModel { Name = "Oslo" } },
            x => Builders<CityMongoModel>.Filter.Eq(c => c.Name, x.Name));

        var stored = _dal.Get<CityMongoModel>().ToList();
        Assert.Equal(new[] { "Oslo", "Rome" }, stored.Select(x => x.Name).OrderBy(x => x));
        Assert.Equal(rome.Id, stored.Single(x => x.Name == "Rome").Id);

        // Without a filter, the upsert matches on Id and renames Rome to Roma.
        _dal.UpsertDocuments(new[] { new CityMongoModel { Id = rome.Id, Name = "Roma" } });
        Assert.Equal(new[] { "Oslo", "Roma" }, _dal.Get<CityMongoModel>().ToList().Select(x => x.Name).OrderBy(x => x));

        _dal.AddOrReplaceOne(new PersonMongoModel { Name = "Ann", Age = 31 });
        // For people, the name filter finds Ann, and the single stored Ann ends at 32, so no
        // second document is added.
        _dal.UpsertDocuments(new[] { new PersonMongoModel { Name = "Ann", Age = 32 } }, x => Builders<PersonMongoModel>.Filter.Eq(p => p.Name, x.Name));
        Assert.Equal(32, _dal.Get<PersonMongoModel>().ToList().Single().Age);
    }

    [Fact]
    public async Task SoftDeleteHidesAndDeleteRemoves()
    {
        var people = AddPeople();

        // SoftDeleteAsync takes the model, a string id or an ObjectId, and gives true when it hits
        // a document.
        Assert.True(await _dal.SoftDeleteAsync(people[0]));
        Assert.True(await _dal.SoftDeleteAsync<PersonMongoModel>(people[1].Id.ToString()));
        Assert.True(await _dal.SoftDeleteAsync<PersonMongoModel>(people[3].Id));
        // Soft-deleted people drop from default reads but still count when onlyValid is false, and
        // Cid was already invalid.
        Assert.Empty(_dal.Get<PersonMongoModel>().ToList());
        Assert.Equal(4, _dal.Get<PersonMongoModel>(onlyValid: false).ToList().Count);

        // DeleteAsync removes documents whether or not they were soft deleted, including Cid,
        // which leaves only the second Ann.
        Assert.True(await _dal.DeleteAsync(people[0]));
        Assert.True(await _dal.DeleteAsync<PersonMongoModel>(people[1].Id.ToString()));
        Assert.True(await _dal.DeleteAsync<PersonMongoModel>(people[2].Id));
        Assert.Equal("Ann", _dal.Get<PersonMongoModel>(onlyValid: false).ToList().Single().Name);
    }

    [Fact]
    public async Task DeletesGiveFalseForAKeyThatIsNoObjectIdOrEmpty()
    {
        AddPeople();

        // A string that is no ObjectId, an empty or null id, and an unused new id each give false,
        // and all three valid people remain.
        Assert.False(await _dal.SoftDeleteAsync<PersonMongoModel>("not an id"));
        Assert.False(await _dal.SoftDeleteAsync<PersonMongoModel>(ObjectId.Empty));
        Assert.False(await _dal.SoftDeleteAsync<PersonMongoModel>(ObjectId.GenerateNewId()));
        Assert.False(await _dal.DeleteAsync<PersonMongoModel>("not an id"));
        Assert.False(await _dal.DeleteAsync<PersonMongoModel>((ObjectId?)null));
        Assert.False(await _dal.DeleteAsync<PersonMongoModel>(ObjectId.GenerateNewId()));
        Assert.Equal(3, _dal.Get<PersonMongoModel>().ToList().Count);
    }

    [Fact]
    public void FindDuplicateCountsRepeatedValuesOfStringAndValueFields()
    {
        AddPeople();
        // Dan adds a second age 25, so Age has one repeated value, as Name has Ann.
        _dal.AddOrReplaceOne(new PersonMongoModel { Name = "Dan", Age = 25 });

        var names = _dal.FindDuplicate<PersonMongoModel>(x => x.Name);
        var ages = _dal.FindDuplicate<PersonMongoModel>(x => x.Age);

        // Each result's Id holds the repeated value and Count holds how often it occurs, for a
        // string field and an int field alike.
        Assert.Equal("Ann", Assert.Single(names).Id);
        Assert.Equal(2, names[0].Count);
        Assert.Equal(25, Assert.Single(ages).Id);
    }

    [Fact]
    public void AggregateRunsAPipeline()
    {
        AddPeople();
        // The pipeline keeps valid people, groups them by Name with a count, and sorts by the
        // group key, so Cid drops out and Ann comes before Bob with counts 2 and 1.
        var pipeline = new[]
        {
            new BsonDocument("$match", new BsonDocument("IsValid", true)),
            new BsonDocument("$group", new BsonDocument { { "_id", "$Name" }, { "Count", new BsonDocument("$sum", 1) } }),
            new BsonDocument("$sort", new BsonDocument("_id", 1))
        };

        var documents = _dal.Aggregate<PersonMongoModel>(pipeline);
        // This overload deserialises the same result rows into CountModel instead of raw
        // BsonDocuments.
        var counts = _dal.Aggregate<PersonMongoModel, MelvaRex.Models.CountModel>(pipeline);

        Assert.Equal(new[] { "Ann", "Bob" }, documents.Select(x => x["_id"].AsString));
        Assert.Equal(new[] { 2, 1 }, counts.Select(x => x.Count));
    }
}
