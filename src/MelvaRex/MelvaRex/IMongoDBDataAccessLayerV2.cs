/*
 * Declares a second data-access contract that uses string ids instead of ObjectId. Every member
 * with a model constraint requires SimpleBaseIdMongoModel of itself. Get returns an IQueryable, so
 * callers can compose further LINQ before running it. Add and Replace report success as bool,
 * Update and SoftDelete return the driver's UpdateResult, and HardDelete is async, taking one id
 * or many.
 */
using MelvaRex.Models;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace MelvaRex;

public interface IMongoDBDataAccessLayerV2
{
    void ChangeCurrentDb(string dbName);
    IMongoDatabase CurrentDatabase { get; }
    /// <summary>
    /// Unlike the first interface, the predicate has no default here, so callers must always pass
    /// one.
    /// </summary>
    IQueryable<T> Get<T>(Expression<Func<T, bool>> expression, string collectionName = default);

    bool Add<TModel>(TModel document, string key = null, string collectionName = null) 
        where TModel : SimpleBaseIdMongoModel<TModel>;
    bool Replace<TModel>(TModel document, string key = null, string collectionName = null) 
        where TModel : SimpleBaseIdMongoModel<TModel>;
    /// <summary>
    /// Takes no update definition, only the model; the overloads below let callers supply one, with
    /// either a model or an id.
    /// </summary>
    UpdateResult Update<TModel>(TModel document, string collectionName = null) 
        where TModel : SimpleBaseIdMongoModel<TModel>;    
    UpdateResult Update<TModel>(TModel document, UpdateDefinition<TModel> updateDefinition, string collectionName = null) 
        where TModel : SimpleBaseIdMongoModel<TModel>;
    UpdateResult Update<TModel>(string id, UpdateDefinition<TModel> updateDefinition, string collectionName = null) where TModel : SimpleBaseIdMongoModel<TModel>;
    UpdateResult SoftDelete<TModel>(string id, string collectionName = null) where TModel : SimpleBaseIdMongoModel<TModel>;
    Task<bool> HardDelete<TModel>(string id, string collectionName = null) where TModel : SimpleBaseIdMongoModel<TModel>;
    Task<bool> HardDelete<TModel>(IEnumerable<string> ids, string collectionName = null) where TModel : SimpleBaseIdMongoModel<TModel>;
    void AddMultiple<T>(IEnumerable<T> documents, string collectionName = null) where T : SimpleBaseIdMongoModel<T>, new();
    void UpsertDocuments<T>(IEnumerable<T> documents, Expression<Func<T, FilterDefinition<T>>> filters = null, string collectionName = null) where T : class, new();

}
