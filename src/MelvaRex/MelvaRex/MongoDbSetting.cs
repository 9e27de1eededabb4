/*
 * Registers Mongo data access layers in the service container, and each factory reuses the one
 * MongoConfigModel passed in. The two AddMongoConnection variants build a new layer on every
 * resolution, while AddMongo keeps one shared layer for the container's lifetime.
 */
using Microsoft.Extensions.DependencyInjection;
namespace MelvaRex
{
    public static class MongoDbSetting
    {
        public static string DbPath { get; set; }
        public static string DbName { get; set; }
        public static IServiceCollection AddMongoConnection(this IServiceCollection services, MongoConfigModel options)
        {
            services
                .AddTransient<IMongoDBDataAccessLayer>(x => new MongoDBDataAccessLayer(options));

            return services;
        }
        public static IServiceCollection AddMongoConnectionV2(this IServiceCollection services, MongoConfigModel options)
        {
            // The V2 constructor throws on a blank connection string, so a bad config fails when
            // the interface is first resolved, not during registration.
            services
                .AddTransient<IMongoDBDataAccessLayerV2>(x => new MongoDBDataAccessLayerV2(options));

            return services;
        }


        /// <summary>
        /// Add the specific mongo connection for dlls too.
        /// </summary>
        /// <param name="services">services instance</param>
        /// <param name="options">configuration of mongo</param>
        public static IServiceCollection AddMongo(this IServiceCollection services, MongoConfigModel options)
        {
            services.AddSingleton<IMongoDBDataAccessLayer>(x => new MongoDBDataAccessLayer(options));
            return services;
        }
    }
}
