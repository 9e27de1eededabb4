/*
 * Checks how the data access layers are built from dependency-injection registrations against a
 * live MongoDB server. It also checks which database, client and collection the layers work on.
 * Most tests take their config or layer from the Mongo helper, which gives each call a database
 * with a new random name, so tests share no data. The tests cover the two per-interface
 * registrations and the singleton one, switching databases, refusing a blank connection string,
 * X.509 client-certificate login, sessions and collection naming.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using MelvaRex.Enums;
using MelvaRex.Models;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Driver;
using Xunit;

namespace MelvaRex.Tests;

public class ConnectionTests
{
    [Fact]
    public void EachRegistrationGivesADataAccessLayerOnTheConfiguredDatabase()
    {
        var config = Mongo.Config();
        // Both registrations go into one collection, so one provider serves the V1 and V2
        // interfaces from the same config.
        var provider = new ServiceCollection().AddMongoConnection(config).AddMongoConnectionV2(config).BuildServiceProvider();
        // This separate provider uses AddMongo, and its V1 layer reads the people written through
        // the first provider, so both registration styles reach the database named in config.
        var singleton = new ServiceCollection().AddMongo(config).BuildServiceProvider();

        provider.GetRequiredService<IMongoDBDataAccessLayer>().AddOrReplaceOne(new PersonMongoModel { Name = "Ann" });
        provider.GetRequiredService<IMongoDBDataAccessLayer>().AddOrReplaceOne(new PersonMongoModel { Name = "Bob" });
        provider.GetRequiredService<IMongoDBDataAccessLayerV2>().AddMultiple(new[] { new ProductMongoModel { Name = "Pen" }, new ProductMongoModel { Name = "Ink" } });

        var v1 = singleton.GetRequiredService<IMongoDBDataAccessLayer>();
        // Two resolutions give the same instance, so AddMongo registers the layer as a singleton.
        Assert.Same(v1, singleton.GetRequiredService<IMongoDBDataAccessLayer>());
        Assert.Equal(config.DbName, v1.CurrentDatabase.DatabaseNamespace.DatabaseName);
        Assert.Equal(new[] { "Ann", "Bob" }, v1.Get<PersonMongoModel>().ToList().Select(x => x.Name).OrderBy(x => x));
        // The V2 Get takes a filter, and excluding Ink from the two products leaves only Pen, so
        // Single succeeds.
        Assert.Equal("Pen", provider.GetRequiredService<IMongoDBDataAccessLayerV2>().Get<ProductMongoModel>(x => x.Name != "Ink").Single().Name);
    }

    [Fact]
    public void ChangeCurrentDbMovesReadsAndWrites()
    {
        var dal = Mongo.V1();
        dal.AddOrReplaceOne(new PersonMongoModel { Name = "Ann" });
        var first = dal.CurrentDatabase.DatabaseNamespace.DatabaseName;

        // Switching to a new name gives an empty database, so Get finds nothing until Bob is
        // written there.
        dal.ChangeCurrentDb(first + "_other");
        Assert.Empty(dal.Get<PersonMongoModel>().ToList());
        dal.AddOrReplaceOne(new PersonMongoModel { Name = "Bob" });

        // Switching back shows Ann alone, so Bob's write went to the other database.
        dal.ChangeCurrentDb(first);
        Assert.Equal("Ann", dal.Get<PersonMongoModel>().ToList().Single().Name);

        // This fresh V2 layer starts on its own random database, and after ChangeCurrentDb it sees
        // Bob, so a database is reached by name alone and not by the layer that wrote to it.
        var v2 = Mongo.V2();
        v2.ChangeCurrentDb(first + "_other");
        Assert.Equal("Bob", v2.Get<PersonMongoModel>(x => true).Single().Name);
    }

    [Fact]
    public void AnEmptyConnectionStringIsRefused()
    {
        // The connection string is whitespace only, yet registering succeeds, and the failure
        // comes only when a layer is resolved.
        var config = new MongoConfigModel { ConnectionString = " ", DbName = "db" };
        var provider = new ServiceCollection().AddMongoConnection(config).AddMongoConnectionV2(config).BuildServiceProvider();

        // Throws<Exception> matches the exact type, so both layers must throw a plain Exception,
        // and their messages must be equal.
        var v1 = Assert.Throws<Exception>(() => provider.GetRequiredService<IMongoDBDataAccessLayer>());
        var v2 = Assert.Throws<Exception>(() => provider.GetRequiredService<IMongoDBDataAccessLayerV2>());
        Assert.StartsWith("The Connection to the mongo db is not set", v1.Message);
        Assert.Equal(v1.Message, v2.Message);
    }

    [Fact]
    public void X509ConnectsWithAClientCertificate()
    {
        // A throwaway key and a self-signed certificate valid from one day back to one day ahead,
        // so it is within its validity window while the test runs.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=melvarex-client", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // The config takes a file path and passphrase rather than a certificate object, so the
        // PKCS#12 export goes to a temp file, and the finally block deletes it even when an
        // assertion fails.
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, certificate.Export(X509ContentType.Pkcs12, "secret"));
        try
        {
            var config = Mongo.Config();
            // The TLS server comes from its own environment variable, while the database name from
            // Config is kept.
            config.ConnectionString = Environment.GetEnvironmentVariable("MELVAREX_MONGO_TLS_URL");
            config.ConnectionType = ConnectionType.X509;
            config.CertificatePath = path;
            config.CertificatePassphrase = "secret";
            var dal = new ServiceCollection().AddMongoConnection(config).BuildServiceProvider().GetRequiredService<IMongoDBDataAccessLayer>();

            var person = new PersonMongoModel { Name = "Ann" };
            dal.AddOrReplaceOne(person);
            dal.AddOrReplaceOne(new PersonMongoModel { Name = "Bob" });

            // Reading Ann back by id and counting two documents shows both writes and reads went
            // through the certificate-authenticated connection.
            Assert.Equal("Ann", dal.GetOne<PersonMongoModel>(person.Id).Name);
            Assert.Equal(2, dal.Get<PersonMongoModel>().ToList().Count);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task StartSessionTransactionGivesASessionOfTheSameClient()
    {
        var dal = Mongo.V1();
        // The using declaration disposes the session at the end of the test.
        using var session = await dal.StartSessionTransaction();

        // Set returns the driver collection itself, so these inserts pass the session explicitly.
        dal.Set<PersonMongoModel>().InsertOne(session, new PersonMongoModel { Name = "Ann" });
        dal.Set<PersonMongoModel>().InsertOne(session, new PersonMongoModel { Name = "Bob" });

        // The session's client is the same object as the current database's client, and Get, run
        // without the session, still counts both inserts.
        Assert.Same(dal.CurrentDatabase.Client, session.Client);
        Assert.Equal(2, dal.Get<PersonMongoModel>().ToList().Count);
    }

    [Fact]
    public void CollectionNamesComeFromTheModelUnlessOneIsGiven()
    {
        var dal = Mongo.V1();
        dal.AddOrReplaceOne(new PersonMongoModel { Name = "Ann" });
        // The cast picks the nullable ObjectId overload, and the name staff sends Bob to that
        // collection instead of the model's own.
        dal.AddOrReplaceOne(new PersonMongoModel { Name = "Bob" }, (MongoDB.Bson.ObjectId?)null, "staff");

        Assert.Equal("person", dal.Set<PersonMongoModel>().CollectionNamespace.CollectionName);
        Assert.Equal("product", Mongo.V2().Set<ProductMongoModel>().CollectionNamespace.CollectionName);
        // GetCollectionName works both on an instance and on a Type, giving the lower-case names
        // person, product and city.
        Assert.Equal("person", new PersonMongoModel().GetCollectionName());
        Assert.Equal("product", new ProductMongoModel().GetCollectionName());
        Assert.Equal("city", typeof(CityMongoModel).GetCollectionName());
        // Reading the person collection straight through the driver shows Ann there alone, so Bob
        // never reached it.
        Assert.Equal("Ann", dal.CurrentDatabase.GetCollection<PersonMongoModel>("person").Find(x => true).Single().Name);
        Assert.Equal("Bob", dal.Get<PersonMongoModel>(collectionName: "staff").ToList().Single().Name);
    }
}
