/*
 * Builds a one-table DataSet, serializes it and a DateTime with Converter, and nests both beside
 * plain parameters in a JObject request. It then reads each key back through JsonParams and prints
 * it. The path runs object to text to JObject to text to JsonParams, so the output shows what
 * survives: typed columns, a null cell and milliseconds.
 */
using System;
using System.Data;
using Newtonsoft.Json.Linq;
using Torvoza.Json;

// A data set of one table with typed columns and two rows, the second with a null cell.
var table = new DataTable("Orders");
table.Columns.Add("Id", typeof(int));
table.Columns.Add("Customer", typeof(string));
table.Columns.Add("Placed", typeof(DateTime));
table.Columns.Add("Total", typeof(decimal));
// The 125 milliseconds are printed below with the fff pattern, so the output shows whether
// sub-second precision survives.
table.Rows.Add(1, "Ada", new DateTime(2026, 12, 1, 9, 30, 0, 125), 12.50m);
table.Rows.Add(2, DBNull.Value, new DateTime(2026, 12, 2, 17, 5, 0), 7.25m);
var set = new DataSet("Shop");
set.Tables.Add(table);

// The request: the serialized data set beside a few plain parameters.
var request = new JObject
{
    ["user"] = "ada",
    ["page"] = 3,
    ["since"] = JToken.Parse(Converter.SerializeObject(new DateTime(2026, 11, 30, 8, 0, 0))),
    ["orders"] = JToken.Parse(Converter.SerializeObject(set)),
};
// JsonParams takes this text, not the JObject.
var json = request.ToString();
Console.WriteLine(json);

var p = new JsonParams(json);
Console.WriteLine("user: " + p.GetString("user"));
Console.WriteLine("page: " + p.GetInt("page"));
Console.WriteLine("since: " + p.GetDateTime("since").ToString("yyyy-MM-dd HH:mm:ss.fff"));
// discount is never set, so TryGetDecimal gives null and ?? prints (absent) where a Get method
// would throw.
Console.WriteLine("discount: " + (p.TryGetDecimal("discount")?.ToString() ?? "(absent)"));
var orders = p.GetDataSet("orders");
Console.WriteLine("data set: " + orders.DataSetName);
foreach (DataTable t in orders.Tables)
{
    Console.WriteLine("table: " + t.TableName);
    // DBNull cells print as (null) and DateTime cells with milliseconds; other values use
    // ToString.
    foreach (DataRow r in t.Rows)
        Console.WriteLine(string.Join(" | ", Array.ConvertAll(r.ItemArray,
            v => v is DBNull ? "(null)" : v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss.fff") : v.ToString())));
}
