/*
 * Declares a MongoDB data-access contract. It has a current database that can be switched, and
 * reads that take a predicate, an onlyValid flag and an optional collection name override. Writes
 * add or replace by ObjectId, string or field dictionary, or bulk-upsert. Deletes are soft or
 * hard, by model or key. It also offers duplicate counting, aggregation pipelines and session
 * start. Reads and deletes need BaseIdMongoModel; AddOrReplaceOne needs the richer BaseMongoModel.
 */
using MelvaRex.Models;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace MelvaRex;

public interface IMongoDBDataAccessLayer
{
    void ChangeCurrentDb(string dbName);
    IMongoDatabase CurrentDatabase { get; }
    /// <summary>
    /// A null expression is the default, and onlyValid defaults to true. The result is a fluent
    /// find, so callers can chain sort, skip or limit before it runs.
    /// </summary>
    IFindFluent<T, T> Get<T>(Expression<Func<T, bool>> expression = null, bool onlyValid = true, string collectionName = null) where T : BaseIdMongoModel;
    T GetOne<T>(object id, bool onlyValid = true, string collectionName = null) where T : BaseIdMongoModel;
    ObjectId GetIdIfExists<T>(Expression<Func<T, bool>> expression, bool onlyValid = true, string collectionName = null) where T : BaseIdMongoModel;
    /// <summary>
    /// Unlike Get, this has no collectionName parameter. The ConfiguredTaskAwaitable return can
    /// only be awaited, not handled as a Task.
    /// </summary>
    ConfiguredTaskAwaitable<IAsyncCursor<T>> GetAsync<T>(Expression<Func<T, bool>> expression = null, bool onlyValid = true) where T : BaseIdMongoModel;
    void AddOrReplaceOne<TModel>(TModel document, ObjectId? key = null, string collectionName = null) where TModel : BaseMongoModel;
    void AddOrReplaceOne<TModel>(TModel document, string key, string collectionName = null) where TModel : BaseMongoModel;
    void AddOrReplaceOne<T>(T document, Dictionary<string, object> filters, string collectionName = null) where T : BaseMongoModel;
    /// <summary>
    /// The constraint is class with new() rather than a model base, so any class type fits. The
    /// optional expression builds a FilterDefinition for each document.
    /// </summary>
    void UpsertDocuments<T>(IEnumerable<T> documents, Expression<Func<T, FilterDefinition<T>>> filters = null, string collectionName = null) where T : class, new();
    TModelId InsertDocument<TModelId>(TModelId document, Expression<Func<TModelId, FilterDefinition<TModelId>>> filter) where TModelId : BaseIdMongoModel, new();
    Task<bool> SoftDeleteAsync<T>(T model) where T : BaseIdMongoModel, new();
    Task<bool> SoftDeleteAsync<T>(string key) where T : BaseIdMongoModel, new();
    Task<bool> SoftDeleteAsync<T>(ObjectId? key) where T : BaseIdMongoModel, new();

    Task<bool> DeleteAsync<T>(T model) where T : BaseIdMongoModel, new();
    Task<bool> DeleteAsync<T>(string key) where T : BaseIdMongoModel, new();
    Task<bool> DeleteAsync<T>(ObjectId? key) where T : BaseIdMongoModel, new();
    /// <summary>
    /// The selector picks the field to group on, and each CountModel pairs a value with its count.
    /// </summary>
    List<CountModel> FindDuplicate<T>(Expression<Func<T, object>> action) where T : BaseIdMongoModel, new();
    List<BsonDocument> Aggregate<T>(BsonDocument[] pipeline) where T : BaseIdMongoModel, new();
    /// <summary>
    /// Runs the same pipeline shape as the untyped overload but types the results as TDto.
    /// </summary>
    List<TDto> Aggregate<T, TDto>(BsonDocument[] pipeline) where T : BaseIdMongoModel, new();

    /// <summary>
    /// Use 'using' for the return type in order to dispose the sesion when done with it
    /// </summary>
    /// <returns>IClientSessionHandle</returns>
    Task<IClientSessionHandle> StartSessionTransaction();

}
