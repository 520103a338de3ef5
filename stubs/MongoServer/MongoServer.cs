// Stand-in for a MongoDB server, which can't be had on these machines: a small in-memory server on
// 127.0.0.1 speaking MongoDB's wire protocol (the OP_QUERY handshake, then OP_MSG), answering only the
// commands that MongoRepository's calls make the driver send: hello and ping, aggregate ($match with
// comparisons, $sort, $skip, $limit, $count, $project of a field), and update as a replacement with
// upsert. Documents are kept per database and collection.
using System.Net;
using System.Net.Sockets;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoServer;

/// <summary>
/// Only these six stages run in this stub; any other stage, such as $group, ends in a BadValue
/// error reply, unlike MongoDB, which runs it.
/// </summary>
public sealed class InMemoryMongoServer : IDisposable
{
    private const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly Dictionary<string, List<BsonDocument>> _collections = new();
    private int _lastId;

    public InMemoryMongoServer()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    public string ConnectionString => $"mongodb://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/?directConnection=true";

    public void Dispose() => _listener.Stop();

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync();
            }
            catch (Exception)
            {
                return;
            }

            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        try
        {
            while (true)
            {
                var header = new byte[16];
                await stream.ReadExactlyAsync(header);
                var body = new byte[BitConverter.ToInt32(header, 0) - 16];
                await stream.ReadExactlyAsync(body);
                var requestId = BitConverter.ToInt32(header, 4);
                var opCode = BitConverter.ToInt32(header, 12);
                var reply = opCode == OpQuery ? Reply(requestId, ReadQuery(body)) : Message(requestId, Execute(ReadMessage(body)));
                await stream.WriteAsync(reply);
            }
        }
        catch (Exception e) when (e is EndOfStreamException or IOException or ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// OP_QUERY, used by the driver only for the handshake: flags, collection name, skip, return, query.
    /// </summary>
    private BsonDocument ReadQuery(byte[] body)
    {
        var position = Array.IndexOf(body, (byte)0, 4) + 1 + 8;
        return Execute(ReadDocument(body, ref position));
    }

    /// <summary>
    /// OP_MSG: the body section, with each document sequence added to it as an array.
    /// </summary>
    private static BsonDocument ReadMessage(byte[] body)
    {
        var position = 4;
        var command = new BsonDocument();
        var sequences = new List<BsonElement>();
        var end = (BitConverter.ToInt32(body, 0) & 1) == 1 ? body.Length - 4 : body.Length;
        while (position < end)
        {
            if (body[position++] == 0)
            {
                command = ReadDocument(body, ref position);
                continue;
            }

            var sectionEnd = position + BitConverter.ToInt32(body, position);
            var nameEnd = Array.IndexOf(body, (byte)0, position + 4);
            var name = System.Text.Encoding.UTF8.GetString(body, position + 4, nameEnd - position - 4);
            position = nameEnd + 1;
            var documents = new BsonArray();
            while (position < sectionEnd) documents.Add(ReadDocument(body, ref position));
            sequences.Add(new BsonElement(name, documents));
        }

        foreach (var sequence in sequences) command[sequence.Name] = sequence.Value;
        return command;
    }

    private static BsonDocument ReadDocument(byte[] body, ref int position)
    {
        var length = BitConverter.ToInt32(body, position);
        var document = BsonSerializer.Deserialize<BsonDocument>(body.AsSpan(position, length).ToArray());
        position += length;
        return document;
    }

    private static byte[] Reply(int responseTo, BsonDocument document) =>
        Frame(responseTo, OpReply, [.. BitConverter.GetBytes(0), .. BitConverter.GetBytes(0L), .. BitConverter.GetBytes(0), .. BitConverter.GetBytes(1), .. document.ToBson()]);

    private static byte[] Message(int responseTo, BsonDocument document) =>
        Frame(responseTo, OpMsg, [.. BitConverter.GetBytes(0), 0, .. document.ToBson()]);

    private static byte[] Frame(int responseTo, int opCode, byte[] body) =>
        [.. BitConverter.GetBytes(16 + body.Length), .. BitConverter.GetBytes(0), .. BitConverter.GetBytes(responseTo), .. BitConverter.GetBytes(opCode), .. body];

    private BsonDocument Execute(BsonDocument command)
    {
        var name = command.GetElement(0).Name;
        lock (_collections)
        {
            try
            {
                return Answer(name, command);
            }
            catch (Exception e) when (e is NotSupportedException or InvalidCastException or KeyNotFoundException)
            {
                return new BsonDocument { { "ok", 0.0 }, { "errmsg", e.Message }, { "code", 2 }, { "codeName", "BadValue" } };
            }
        }
    }

    private BsonDocument Answer(string name, BsonDocument command)
    {
        return name switch
        {
            "hello" or "isMaster" or "ismaster" => new BsonDocument
            {
                { "helloOk", true }, { "isWritablePrimary", true }, { "ismaster", true }, { "maxBsonObjectSize", 16 * 1024 * 1024 },
                { "maxMessageSizeBytes", 48_000_000 }, { "maxWriteBatchSize", 100_000 }, { "localTime", DateTime.UtcNow },
                { "logicalSessionTimeoutMinutes", 30 }, { "connectionId", ++_lastId }, { "minWireVersion", 0 }, { "maxWireVersion", 21 }, { "ok", 1.0 }
            },
            "ping" or "endSessions" => new BsonDocument("ok", 1.0),
            "aggregate" => Aggregate(command),
            "update" => Update(command),
            _ => new BsonDocument { { "ok", 0.0 }, { "errmsg", $"no such command: '{name}'" }, { "code", 59 }, { "codeName", "CommandNotFound" } }
        };
    }

    private List<BsonDocument> Collection(BsonDocument command, string name)
    {
        var key = $"{command["$db"].AsString}.{command[name].AsString}";
        if (!_collections.TryGetValue(key, out var documents)) _collections[key] = documents = new();
        return documents;
    }

    private BsonDocument Aggregate(BsonDocument command)
    {
        IEnumerable<BsonDocument> documents = Collection(command, "aggregate").Select(d => d.DeepClone().AsBsonDocument);
        foreach (var stage in command["pipeline"].AsBsonArray.Select(s => s.AsBsonDocument.GetElement(0)))
        {
            // Only these six stages run in this stub; any other stage, such as $group, ends in a
            // BadValue error reply, unlike MongoDB, which runs it.
            documents = stage.Name switch
            {
                "$match" => documents.Where(d => Matches(d, stage.Value.AsBsonDocument)).ToList(),
                "$sort" => Sort(documents, stage.Value.AsBsonDocument),
                "$skip" => documents.Skip(stage.Value.ToInt32()).ToList(),
                "$limit" => documents.Take(stage.Value.ToInt32()).ToList(),
                "$count" => documents.Any() ? [new BsonDocument(stage.Value.AsString, documents.Count())] : [],
                "$project" => documents.Select(d => Project(d, stage.Value.AsBsonDocument)).ToList(),
                _ => throw new NotSupportedException($"Stage {stage.Name} is not supported")
            };
        }

        // All results go back in firstBatch with cursor id 0, so the driver never sends getMore;
        // MongoDB fills the first batch only up to the batch size, 101 documents by default, and
        // keeps a cursor open for the rest.
        var cursor = new BsonDocument { { "firstBatch", new BsonArray(documents) }, { "id", 0L }, { "ns", $"{command["$db"]}.{command["aggregate"]}" } };
        return new BsonDocument { { "cursor", cursor }, { "ok", 1.0 } };
    }

    private static IEnumerable<BsonDocument> Sort(IEnumerable<BsonDocument> documents, BsonDocument keys)
    {
        IOrderedEnumerable<BsonDocument>? sorted = null;
        foreach (var key in keys)
        {
            Func<BsonDocument, BsonValue> value = d => Value(d, key.Name);
            var descending = key.Value.ToInt32() < 0;
            sorted = sorted == null
                ? descending ? documents.OrderByDescending(value) : documents.OrderBy(value)
                : descending ? sorted.ThenByDescending(value) : sorted.ThenBy(value);
        }

        return sorted?.ToList() ?? documents;
    }

    private static BsonDocument Project(BsonDocument document, BsonDocument projection)
    {
        var result = new BsonDocument();
        foreach (var field in projection)
        {
            // Only "$path" string values are projected in this stub; an inclusion such as name: 1
            // is skipped, unlike MongoDB, which keeps that field.
            if (field.Value.IsString && field.Value.AsString.StartsWith('$')) result[field.Name] = Value(document, field.Value.AsString[1..]);
        }

        if (!projection.Contains("_id") && document.Contains("_id")) result.InsertAt(0, new BsonElement("_id", document["_id"]));
        return result;
    }

    private static BsonValue Value(BsonDocument document, string path)
    {
        BsonValue value = document;
        foreach (var part in path.Split('.'))
        {
            if (!value.IsBsonDocument || !value.AsBsonDocument.TryGetValue(part, out value)) return BsonNull.Value;
        }

        return value;
    }

    private static bool Matches(BsonDocument document, BsonDocument filter) =>
        filter.All(element => Satisfies(Value(document, element.Name), element.Value));

    private static bool Satisfies(BsonValue value, BsonValue condition)
    {
        if (!condition.IsBsonDocument || condition.AsBsonDocument.ElementCount == 0 || !condition.AsBsonDocument.GetElement(0).Name.StartsWith('$'))
        {
            // A plain filter value is compared with the whole field, so an array field matches
            // only an equal array here, whereas MongoDB also matches when any element equals the
            // value.
            return value.CompareTo(condition) == 0;
        }

        // Only these six comparison operators are known in this stub; $in, $exists and the rest
        // end in a BadValue error reply, unlike MongoDB, which evaluates them.
        return condition.AsBsonDocument.All(op => op.Name switch
        {
            "$eq" => value.CompareTo(op.Value) == 0,
            "$ne" => value.CompareTo(op.Value) != 0,
            "$gt" => value.CompareTo(op.Value) > 0,
            "$gte" => value.CompareTo(op.Value) >= 0,
            "$lt" => value.CompareTo(op.Value) < 0,
            "$lte" => value.CompareTo(op.Value) <= 0,
            _ => throw new NotSupportedException($"Operator {op.Name} is not supported")
        });
    }

    /// <summary>
    /// Replacements, each inserted when nothing matches and upsert is set.
    /// </summary>
    private BsonDocument Update(BsonDocument command)
    {
        var documents = Collection(command, "update");
        int matched = 0, modified = 0;
        var upserted = new BsonArray();
        var updates = command["updates"].AsBsonArray;
        for (var index = 0; index < updates.Count; index++)
        {
            var update = updates[index].AsBsonDocument;
            var replacement = update["u"].AsBsonDocument;
            // Update operators such as $set are refused in this stub, unlike MongoDB, which
            // applies them to the matched document.
            if (replacement.Any(e => e.Name.StartsWith('$'))) throw new NotSupportedException("Only replacements are supported");
            var position = documents.FindIndex(d => Matches(d, update["q"].AsBsonDocument));
            if (position >= 0)
            {
                matched++;
                replacement = new BsonDocument("_id", documents[position]["_id"]).Merge(replacement);
                if (!replacement.Equals(documents[position])) modified++;
                documents[position] = replacement;
            }
            else if (update.GetValue("upsert", false).ToBoolean())
            {
                var id = replacement.GetValue("_id", null) ?? update["q"].AsBsonDocument.GetValue("_id", null) ?? ObjectId.GenerateNewId();
                documents.Add(new BsonDocument("_id", id).Merge(replacement));
                upserted.Add(new BsonDocument { { "index", index }, { "_id", id } });
            }
        }

        var result = new BsonDocument { { "n", matched + upserted.Count }, { "nModified", modified } };
        if (upserted.Count > 0) result["upserted"] = upserted;
        result["ok"] = 1.0;
        return result;
    }
}
