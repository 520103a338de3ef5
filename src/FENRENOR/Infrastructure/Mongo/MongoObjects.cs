/*
 * Base for soft-deletable Mongo documents, keyed by ObjectId, with a creation time stored and read
 * as UTC, plus nullable connection settings.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System;

namespace FENRENOR.Infrastructure.Mongo;

public abstract class MongoEntity
{
    [BsonId]
    public ObjectId Id { get; set; }
    public bool IsDeleted { get; set; }

    [BsonElement]
    [BsonDateTimeOptions(Kind = DateTimeKind.Utc)]
    public DateTime CreatedDateTime { get; set; }
}

public class MongoOptions
{
    public string? ConnectionString { get; set; }
    public string? Database { get; set; }
}
