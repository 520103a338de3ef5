/*
 * Tests extension methods for queries, data readers, HTTP content and text templates. Paging and
 * sorting by property name run against an EF Core in-memory database that is seeded with five
 * shipments. CreateAsync then skips, takes and projects over that same data. A DataTable reader
 * checks typed reads, with DBNull read as zero or false. Further tests check that JSON and form
 * content builders follow JsonProperty names and leave out empty values, and that FormatTemplate
 * fills placeholders from object paths and extra data.
 */
using System.Data;
using FENRENOR.Infrastructure.Extensions;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using WellaTec.Extensions;

namespace Backend.Tests;

public class Shipment
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public DateTime SentAt { get; set; }
    public Guid Tracking { get; set; }
    public decimal Weight { get; set; }
}

public class ShipmentContext : DbContext
{
    public DbSet<Shipment> Shipments => Set<Shipment>();

    /// <summary>
    /// The store is named after the context, so every ShipmentContext in the test process shares
    /// the same data.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder options) => options.UseInMemoryDatabase(nameof(ShipmentContext));
}

public class FormPayload
{
    [JsonProperty("user_name")] public string? UserName { get; set; }
    [JsonProperty("note")] public string? Note { get; set; }
    public string? Unnamed { get; set; }
}

public class ExtensionsTests
{
    /// <summary>
    /// For i from 1 to 5, Code runs E, D, C, B, A, SentAt and Tracking rise with i, and Weight
    /// falls from 9 to 5, so Code and Weight order the rows opposite to Id.
    /// </summary>
    private static readonly Shipment[] Shipments = Enumerable.Range(1, 5).Select(i => new Shipment
    {
        Id = i,
        Code = ((char)('F' - i)).ToString(),
        SentAt = new DateTime(2026, 1, i),
        Tracking = Guid.Parse($"0000000{i}-0000-0000-0000-000000000000"),
        Weight = 10 - i
    }).ToArray();

    private static ShipmentContext Context()
    {
        var context = new ShipmentContext();
        // Seeds only an empty store, since the shared store outlives each context and adding the
        // same Ids again would conflict.
        if (!context.Shipments.Any())
        {
            context.Shipments.AddRange(Shipments);
            context.SaveChanges();
        }

        return context;
    }

    [Fact]
    public void PagedAndSort_OrderAndPageTheQuery()
    {
        using var context = Context();
        var query = context.Shipments.AsQueryable();

        // Ids 1 to 5 in pages of two: page 2 holds 3 and 4, so pages count from 1.
        Assert.Equal(new[] { 3, 4 }, query.OrderBy(s => s.Id).Paged(2, 2).Select(s => s.Id));
        // The second argument true sorts descending: SentAt gives 5 to 1, and Weight, which falls
        // with Id, gives 1 to 5.
        Assert.Equal(new[] { 5, 4, 3, 2, 1 }, query.Sort("SentAt", true)!.Select(s => s.Id));
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, query.Sort("Tracking", false)!.Select(s => s.Id));
        Assert.Equal(new[] { 5, 4, 3, 2, 1 }, query.Sort("Id", true)!.Select(s => s.Id));
        Assert.Equal(new[] { 5, 4, 3, 2, 1 }, query.Sort("Code", false)!.Select(s => s.Id));
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, query.Sort("Weight", true)!.Select(s => s.Id));
        // An unknown property name gives null instead of a query, hence the ! on the calls above.
        Assert.Null(query.Sort("Missing", true));
    }

    [Fact]
    public async Task CreateAsync_SkipsTakesAndProjects()
    {
        using var context = Context();
        var query = context.Shipments.OrderBy(s => s.Id);

        // The arguments are skip then take: skipping 1 and taking 2 gives Ids 2 and 3, while
        // skipping 3 leaves Ids 4 and 5, whose codes are B and A.
        Assert.Equal(new[] { 2, 3 }, (await query.CreateAsync(1, 2)).Select(s => s.Id));
        Assert.Equal(new[] { "B", "A" }, await query.CreateAsync(s => s.Code, 3, 5));
    }

    [Fact]
    public void SqlReaderExtensions_ReadValuesAndDbNullAsZero()
    {
        var table = new DataTable();
        foreach (var name in new[] { "long", "int", "decimal", "double", "bool" })
        {
            // Columns are typed object so each cell keeps its raw type; "42" stays a string that
            // ToInt32 must convert.
            table.Columns.Add(name, typeof(object));
        }

        table.Rows.Add(9_000_000_000L, "42", 1.5m, 2.25, true);
        // A row of DBNull must read as 0 or false for every type.
        table.Rows.Add(DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value);
        using var reader = table.CreateDataReader();

        Assert.True(reader.Read());
        Assert.Equal((9_000_000_000L, 42, 1.5m, 2.25, true),
            (reader.ToInt64("long"), reader.ToInt32("int"), reader.ToDecimal("decimal"), reader.ToDouble("double"), reader.ToBoolean("bool")));
        Assert.True(reader.Read());
        Assert.Equal((0L, 0, 0m, 0d, false),
            (reader.ToInt64("long"), reader.ToInt32("int"), reader.ToDecimal("decimal"), reader.ToDouble("double"), reader.ToBoolean("bool")));
    }

    [Fact]
    public async Task SerializationHelpers_LeaveOutNullsAndUnnamedFields()
    {
        // Note and Unnamed are null, so the JSON holds only user_name.
        var json = SerializationHelpers.CreateJsonStringContent(new FormPayload { UserName = "ada" });
        var form = SerializationHelpers.CreateFormUrlEncodedContent(new FormPayload { UserName = "ada l", Note = "", Unnamed = "x" });

        Assert.Equal("application/json", json.Headers.ContentType!.MediaType);
        Assert.Equal("{\"user_name\":\"ada\"}", await json.ReadAsStringAsync());
        // The empty Note is left out, and so is Unnamed, which has no JsonProperty name; the space
        // in the value is encoded as +.
        Assert.Equal("user_name=ada+l", await form.ReadAsStringAsync());
    }

    [Fact]
    public void FormatTemplate_FillsObjectPathsAndExtraData()
    {
        var objects = new Dictionary<string, object> { ["Order"] = new { Customer = new { Name = "Ada" }, Total = 12.5m } };
        var extraData = new Dictionary<string, string> { ["link"] = "https://shop.example/1" };

        // {Order.Total:0.00} applies the format, giving 12.50. A missing member, an unknown object
        // name or an unknown extra-data key leaves its placeholder as written.
        var text = "Dear {Order.Customer.Name}, {Order.Total:0.00} due at {link}. {Order.Missing} {Other.Name} {unknown}"
            .FormatTemplate(objects, extraData);

        Assert.Equal("Dear Ada, 12.50 due at https://shop.example/1. {Order.Missing} {Other.Name} {unknown}", text);
    }
}
