#nullable enable
using MelvaRex.Models;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace MelvaRex
{
    /// <summary>
    /// Update Mongo DAL
    /// </summary>
    public class MongoDBDataAccessLayerV2 : IMongoDBDataAccessLayerV2
    {
        /// <summary>
        /// One client serves the whole instance. The database is looked up by name on each access,
        /// so ChangeCurrentDb takes effect on the next call without building a new client.
        /// </summary>
        private readonly MongoClient _mongoClient;

        /// <summary>
        /// Current database
        /// </summary>
        /// <returns>Current database</returns>
        public IMongoDatabase CurrentDatabase => _mongoClient.GetDatabase(_dbName);

        /// <summary>
        /// Not readonly, because ChangeCurrentDb rewrites it. Every method reads it through
        /// CurrentDatabase at call time.
        /// </summary>
        private string _dbName;

        /// <summary>
        /// Constructor of the Mongo DAL
        /// </summary>
        /// <param name="configModel">Configuration model of the db</param>
        public MongoDBDataAccessLayerV2(MongoConfigModel configModel)
        {
            // A blank or whitespace connection string stops construction here, before any client
            // is made. Tests match the opening words of this message and expect the same text from
            // both versions, so keep it as it is.
            if (string.IsNullOrWhiteSpace(configModel.ConnectionString) || string.IsNullOrWhiteSpace(configModel.ConnectionString))
            {
                throw new Exception("The Connection to the mongo db is not set in the startup services: use: 'services.AddMongoConnection(\"mongodb://localhost:27017\",DbName);'");
            }
            else
            {
                _mongoClient = new MongoClient(configModel.ConnectionString);
                _dbName = configModel.DbName;
            }
        }

        /// <summary>
        /// Moves later reads and writes of this instance to another database. Nothing is created or
        /// checked here; MongoDB creates a database on its first write.
        /// </summary>
        public void ChangeCurrentDb(string dbName)
        {
            _dbName = dbName;
        }

        /// <summary>
        /// Get object with a specific document
        /// </summary>
        /// <typeparam name="T">Type of object</typeparam>
        /// <param name="expression">Lambda funktion to point the document</param>
        /// <param name="collectionName">if the collection is different fromt the type(typename) should be filled</param>
        /// <returns>IQuerable object</returns>
        public IQueryable<T> Get<T>(Expression<Func<T, bool>> expression, string? collectionName = null)
        {
            // No IsValid condition is added, so soft-deleted documents come back as well. Nothing
            // is sent to the server until the caller enumerates the query.
            return CurrentDatabase.Set<T>(collectionName).AsQueryable().Where(expression);
        }

        /// <summary>
        /// Add new document to db
        /// </summary>
        /// <typeparam name="TModel">SimpleBaseIdMongoModel</typeparam>
        /// <param name="document">the new document if id is userd it is simple mongomodel</param>
        /// <param name="key">default its the document id use a key if its a custom setted id</param>
        /// <param name="collectionName">if the collection is different fromt the type(typename) should be filled</param>
        /// <returns>bool</returns>
        public bool Add<TModel>(TModel document, string? key = null, string? collectionName = null) where TModel : SimpleBaseIdMongoModel<TModel>
        {

            // A null document gives false rather than an exception.
            if (document == null)
                return false;

            // A blank key falls back to the document's own Id, so the lookup always runs on the
            // default id field.
            if (string.IsNullOrWhiteSpace(key))
                key = document.Id;

            // The key is stored in the filter as a BSON string, so it only matches ids that are
            // stored as strings.
            BsonDocument filter = new(new Dictionary<string, string>
            {
                { Constants.MongoDefaultId, key }, // add your search parameters to filter box here.
            });
            // A document already stored under this key makes Add return false and leaves the
            // stored one unchanged.
            bool exist = CurrentDatabase.Set<TModel>(collectionName).Find(filter).FirstOrDefault() != null;
            if (exist)
            {
                return false;
            }
            else
            {
                CurrentDatabase.Set<TModel>(collectionName).InsertOne(document);
                return true;
            }
        }

        /// <summary>
        /// Change entire document in db
        /// </summary>
        /// <typeparam name="TModel">SimpleBaseIdMongoModel</typeparam>
        /// <param name="document">the new document if id is userd it is simple mongomodel</param>
        /// <param name="key">default its the document id use a key if its a custom setted id</param>
        /// <param name="collectionName">if the collection is different fromt the type(typename) should be filled</param>
        /// <returns>bool</returns>
        public bool Replace<TModel>(TModel document, string? key = null, string? collectionName = null) where TModel : SimpleBaseIdMongoModel<TModel>
        {
            if (document == null)
                return false;

            if (string.IsNullOrWhiteSpace(key))
                key = document.Id;

            BsonDocument filter = new(new Dictionary<string, string>
            {
                { Constants.MongoDefaultId, key }, // add your search parameters to filter box here.
            });
            bool exist = CurrentDatabase.Set<TModel>(collectionName).Find(filter).FirstOrDefault() != null;
            if (exist)
            {
                // The time is set on the caller's object before the write, so the instance and the
                // stored copy carry the same UpdatedAt.
                document.UpdatedAt = DateTime.UtcNow;
                CurrentDatabase.Set<TModel>(collectionName).ReplaceOne(filter, document);
                return true;
            }
            // An unknown key gives false. Replace never inserts.
            return false;

        }

        /// <summary>
        /// Update a document
        /// </summary>
        /// <typeparam name="TModel">SimpleBaseIdMongoModel</typeparam>
        /// <param name="document">the document with changed properties</param>
        /// <param name="updateDefinition">Update definition of object</param>
        /// <param name="collectionName">if the collection is different fromt the type(typename) should be filled</param>
        /// <returns>UpdateResult</returns>
        public UpdateResult? Update<TModel>(TModel document, UpdateDefinition<TModel> updateDefinition, string? collectionName = null) where TModel : SimpleBaseIdMongoModel<TModel>
        {
            // Null, not an UpdateResult, means there was no id or no definition to apply.
            if (document == null || string.IsNullOrWhiteSpace(document.Id) || updateDefinition == null)
                return null;

            // This appends to the caller's definition, so every update also stamps UpdatedAt.
            updateDefinition = updateDefinition.Set(x => x.UpdatedAt, DateTime.UtcNow);


            // IsUpsert is false, so an id with no document matches nothing, inserts nothing and
            // gives MatchedCount 0.
            return CurrentDatabase.Set<TModel>(collectionName).UpdateOne(Builders<TModel>.Filter.Where(x => x.Id == document.Id), updateDefinition
                , new UpdateOptions()
                {
                    IsUpsert = false,
                }
                );
        }

        /// <summary>
        /// Update a type of document by id
        /// </summary>
        /// <typeparam name="TModel">SimpleBaseIdMongoModel</typeparam>
        /// <param name="id">Wanted document id</param>
        /// <param name="updateDefinition">Update definition of object</param>
        /// <param name="collectionName">if the collection is different fromt the type(typename) should be filled</param>
        /// <returns>UpdateResult</returns>
        public UpdateResult? Update<TModel>(string id, UpdateDefinition<TModel> updateDefinition, string? collectionName = null) where TModel : SimpleBaseIdMongoModel<TModel>
        {
            if (string.IsNullOrWhiteSpace(id) || updateDefinition == null)
                return null;

            updateDefinition = updateDefinition.Set(x => x.UpdatedAt, DateTime.UtcNow);


            return CurrentDatabase.Set<TModel>(collectionName).UpdateOne(Builders<TModel>.Filter.Where(x => x.Id == id), updateDefinition
                , new UpdateOptions()
                {
                    IsUpsert = false,
                }
                );
        }

        /// <summary>
        /// Update multiple properties of a document
        /// </summary>
        /// <typeparam name="TModel">SimpleBaseIdMongoModel</typeparam>
        /// <param name="document">document with the UpdateDefinition</param>
        /// <param name="collectionName">if the collection is different fromt the type(typename) should be filled</param>
        /// <returns>UpdateResult</returns>
        public UpdateResult? Update<TModel>(TModel document, string? collectionName = null) where TModel : SimpleBaseIdMongoModel<TModel>
        {
            // The document carries its own pending changes in UpdateDefinition. With none, nothing
            // is sent and null is returned.
            if (document == null || string.IsNullOrWhiteSpace(document.Id) || document.UpdateDefinition == null)
                return null;

            document.UpdateDefinition = document.UpdateDefinition.Set(x => x.UpdatedAt, DateTime.UtcNow);


            UpdateResult result = CurrentDatabase.Set<TModel>(collectionName).UpdateOne(Builders<TModel>.Filter.Where(x =>
            x.Id == document.Id), document.UpdateDefinition
                , new UpdateOptions()
                {
                    IsUpsert = false,
                }
                );

            // After the write, the pending changes shrink to a lone UpdatedAt stamp, so a second
            // Update on the same object does not resend them. For example, a Name set by id stays
            // even after a later Update(pen).
            document.UpdateDefinition = Builders<TModel>.Update.Set(x => x.UpdatedAt, DateTime.UtcNow);
            return result;
        }

        /// <summary>
        /// Set the IsValid property to false
        /// </summary>
        /// <typeparam name="TModel">SimpleBaseIdMongoModel</typeparam>
        /// <param name="id">id of the document</param>
        /// <param name="collectionName">if the collection is different fromt the type(typename) should be filled</param>
        /// <returns>UpdateResult</returns>
        public UpdateResult? SoftDelete<TModel>(string id, string? collectionName = null) where TModel : SimpleBaseIdMongoModel<TModel>
        {
            if (string.IsNullOrWhiteSpace(id))
                return null;

            // Only IsValid and UpdatedAt change. The document stays stored and Get here still
            // returns it.
            UpdateDefinition<TModel> updateDefinition = Builders<TModel>.Update.Set(x => x.UpdatedAt, DateTime.UtcNow).Set(x => x.IsValid, false);
            return CurrentDatabase.Set<TModel>(collectionName).UpdateOne(Builders<TModel>.Filter.Where(x => x.Id == id), updateDefinition
                    , new UpdateOptions()
                    {
                        IsUpsert = false,
                    }
                    );
        }

        /// <summary>
        /// Hard delete unnecessary row from db
        /// </summary>
        /// <typeparam name="TModel">SimpleBaseIdMongoModel</typeparam>
        /// <param name="id">document id</param>
        /// <param name="collectionName">if the collection is different fromt the type(typename) should be filled</param>
        /// <returns>boolean</returns>
        public async Task<bool> HardDelete<TModel>(string id, string? collectionName = null) where TModel : SimpleBaseIdMongoModel<TModel>
        {
            if (string.IsNullOrWhiteSpace(id))
                return false;

            // FindOneAndDelete gives the removed document or null. A second call with the same id
            // therefore gives false.
            TModel res = await CurrentDatabase.Set<TModel>(collectionName).FindOneAndDeleteAsync(x => x.Id == id).ConfigureAwait(false);
            return res != null;
        }

        /// <summary>
        /// Remove many object by ids
        /// </summary>
        /// <typeparam name="TModel">SimpleBaseIdMongoModel</typeparam>
        /// <param name="ids">the document ids wich should be removed</param>
        /// <param name="collectionName">if the collection is different fromt the type(typename) should be filled</param>
        /// <returns>boolean</returns>
        public async Task<bool> HardDelete<TModel>(IEnumerable<string>? ids, string? collectionName = null) where TModel : SimpleBaseIdMongoModel<TModel>
        {
            // A null or empty list gives false without a server call.
            if (ids == null || !ids.Any())
                return false;

            // The driver turns Contains over the list into a single $in filter, so all the ids go
            // in one delete.
            DeleteResult res = await CurrentDatabase.Set<TModel>(collectionName).DeleteManyAsync(x => ids.Contains(x.Id)).ConfigureAwait(false);
            return res != null;
        }

        /// <summary>
        /// "Bulk Insert"
        /// </summary>
        /// <typeparam name="T">SimpleBaseIdMongoModel</typeparam>
        /// <param name="documents">Range of documents</param>
        /// <param name="collectionName">if the collection is different fromt the type(typename) should be filled</param>
        public void AddMultiple<T>(IEnumerable<T>? documents, string? collectionName = null) where T : SimpleBaseIdMongoModel<T>, new()
        {

            // Null or empty input returns without a server call.
            if (documents == null || !documents.Any())
                return;

            List<WriteModel<T>> models = new();
            // This instance is built only to read the runtime type, which is why T needs new().
            Type objType = new T().GetType();

            foreach (T item in documents)
            {
                // Only types whose direct base is BaseIdMongoModel are checked for an existing id.
                // A match is skipped, not overwritten; all other types are inserted as given.
                if (objType.BaseType == typeof(BaseIdMongoModel))
                {
                    BsonDocument filter = new(new Dictionary<string, string>
                    {
                        { Constants.MongoDefaultId, item.Id }, // add your search parameters to filter box here.
                    });
                    T exist = CurrentDatabase.Set<T>(collectionName).Find(filter).FirstOrDefault();
                    if (exist != null)
                    {
                        continue;
                    }
                }
                models.Add(new InsertOneModel<T>(item));
            }
            CurrentDatabase.Set<T>(collectionName).BulkWrite(models);
        }


        /// <summary>
        /// "Bulk update" if object not exist it will be add also if the id is custom
        /// </summary>
        /// <typeparam name="T">SimpleBaseIdMongoModel</typeparam>
        /// <param name="documents">Range of documents</param>
        /// <param name="collectionName">if the collection is different fromt the type(typename) should be filled</param>
        /// <param name="filters">setup the filters "x=> Builders<T>.Filter.Eq(p => p.ProductId, "productid") & Builders<T>.Filter.Eq(p => p.CustomerId, "customerid"),"</param>
        public void UpsertDocuments<T>(IEnumerable<T>? documents, Expression<Func<T, FilterDefinition<T>>> filters = null, string? collectionName = null) where T : class, new()
        {
            if (documents == null)
                return;
            // Default filter: the item is serialised and its own default id value is taken, so
            // without filters each item is matched by its id.
            filters ??= x => new BsonDocument(Constants.MongoDefaultId, new BsonDocumentWrapper(x)[Constants.MongoDefaultId]);

            List<WriteModel<T>> models = new();
            Type objType = new T().GetType();

            foreach (T item in documents)
            {
                if (objType.IsSubclassOf(typeof(BaseIdMongoModel)))
                {

                    // For BaseIdMongoModel types, a stored match lends its Id to the incoming
                    // item, so the replace keeps the stored id. For example, upserting a second
                    // Ann by name keeps the first Ann's Id.
                    if (CurrentDatabase.Set<T>(collectionName).Find(filters.Compile()(item)).FirstOrDefault() is BaseIdMongoModel exist)
                    {
                        if (item != null)
                            (item as BaseIdMongoModel).Id = exist.Id;
                    }
                }

                // The filter is built again after the Id may have changed. With IsUpsert true, a
                // match is replaced and no match inserts the item.
                var replaceOneModel = new ReplaceOneModel<T>(filters.Compile()(item), item)
                {
                    IsUpsert = true
                };

                models.Add(replaceOneModel);
            }

            CurrentDatabase.Set<T>(collectionName).BulkWrite(models);
        }
    }
}
