using System;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvoza.Json;
using Xunit;

public class ConverterTests
{
    /// <summary>
    /// The second row holds DBNull in a string column and a date with zero milliseconds, covering
    /// both null cells and short dates.
    /// </summary>
    private static DataTable Table()
    {
        var t = new DataTable("t");
        t.Columns.Add("Id", typeof(int));
        t.Columns.Add("Name", typeof(string));
        t.Columns.Add("When", typeof(DateTime));
        t.Rows.Add(1, "a", new DateTime(2000, 1, 2, 3, 4, 5, 678));
        t.Rows.Add(2, DBNull.Value, new DateTime(2001, 2, 3));
        return t;
    }

    /// <summary>
    /// Columns are matched by position, so a round trip must keep column order as well as names and
    /// types.
    /// </summary>
    private static void AssertSameTable(DataTable expected, DataTable actual)
    {
        Assert.Equal(expected.TableName, actual.TableName);
        Assert.Equal(expected.Columns.Count, actual.Columns.Count);
        for (var i = 0; i < expected.Columns.Count; i++)
        {
            Assert.Equal(expected.Columns[i].ColumnName, actual.Columns[i].ColumnName);
            Assert.Equal(expected.Columns[i].DataType, actual.Columns[i].DataType);
        }
        Assert.Equal(expected.Rows.Count, actual.Rows.Count);
        for (var i = 0; i < expected.Rows.Count; i++)
            Assert.Equal(expected.Rows[i].ItemArray, actual.Rows[i].ItemArray);
    }

    [Fact]
    public void SerializeObjectUsesTheDateFormatAndTableConverter()
    {
        var json = Converter.SerializeObject(new { When = new DateTime(2000, 1, 2, 3, 4, 5, 678), Table = Table() });
        // Dates are written as "yyyy-MM-dd HH:mm:ss.fff", with a space instead of 'T' and no zone;
        // 678 ms appears as ".678".
        Assert.Contains("\"When\":\"2000-01-02 03:04:05.678\"", json);
        // DataType is stored as the full type name, here "System.Int32".
        Assert.Contains("\"TableName\":\"t\",\"Columns\":[{\"ColumnName\":\"Id\",\"DataType\":\"System.Int32\"}", json);
        // A DBNull cell is written as JSON null inside ItemArray.
        Assert.Contains("\"Rows\":[{\"ItemArray\":[1,\"a\",\"2000-01-02 03:04:05.678\"]},{\"ItemArray\":[2,null,", json);
    }

    [Fact]
    public void SerializeObjectWithNullHandlingLeavesSharedSettingsAlone()
    {
        var value = new { A = (string)null, When = new DateTime(2000, 1, 2) };
        // The null handling applies only to this call; the next call without it still writes
        // "A":null.
        Assert.Equal("{\"When\":\"2000-01-02 00:00:00.000\"}", Converter.SerializeObject(value, NullValueHandling.Ignore));
        Assert.Equal("{\"A\":null,\"When\":\"2000-01-02 00:00:00.000\"}", Converter.SerializeObject(value));
    }

    [Fact]
    public void DeserializeObjectGivesUnspecifiedDates()
    {
        var expected = new DateTime(2000, 1, 2, 3, 4, 5, 678);
        // Both the string and the JToken overloads must give Unspecified kind, so the value reads
        // back exactly as written.
        var fromString = Converter.DeserializeObject<DateTime>("\"2000-01-02 03:04:05.678\"");
        var fromToken = Converter.DeserializeObject<DateTime[]>(JArray.Parse("[\"2000-01-02 03:04:05.678\"]"))[0];
        Assert.Equal(expected, fromString);
        Assert.Equal(DateTimeKind.Unspecified, fromString.Kind);
        Assert.Equal(expected, fromToken);
        Assert.Equal(DateTimeKind.Unspecified, fromToken.Kind);
    }

    [Fact]
    public void DataTableRoundTrips()
    {
        var table = Table();
        // Array columns must come back with the same array types and contents.
        table.Columns.Add("Bytes", typeof(byte[]));
        table.Columns.Add("Chars", typeof(char[]));
        table.Rows[0]["Bytes"] = new byte[] { 1, 2, 3 };
        table.Rows[0]["Chars"] = new[] { 'a', 'b' };
        AssertSameTable(table, Converter.DeserializeObject<DataTable>(Converter.SerializeObject(table)));
    }

    [Fact]
    public void DataSetRoundTrips()
    {
        var set = new DataSet("s");
        set.Tables.Add(Table());
        // A table with no columns or rows must still round-trip as its own entry.
        set.Tables.Add(new DataTable("empty"));
        var back = Converter.DeserializeObject<DataSet>(Converter.SerializeObject(set));
        Assert.Equal("s", back.DataSetName);
        Assert.Equal(2, back.Tables.Count);
        AssertSameTable(set.Tables[0], back.Tables[0]);
        AssertSameTable(set.Tables[1], back.Tables[1]);

        // Null table and set members read back as null without disturbing the neighbouring value.
        var nulls = Converter.DeserializeObject<Tuple<DataTable, DataSet, string>>(
            Converter.SerializeObject(Tuple.Create<DataTable, DataSet, string>(null, null, "z")));
        Assert.Null(nulls.Item1);
        Assert.Null(nulls.Item2);
        Assert.Equal("z", nulls.Item3);
    }

    private const string IdColumn = "{\"ColumnName\":\"x\",\"DataType\":\"System.Int32\"}";

    [Fact]
    public void TableReadingRules()
    {
        // Rows may come before Columns in the text, and cells are still typed by the columns that
        // follow.
        var late = JsonParams.DeserializeDataTable("{\"Rows\":[{\"ItemArray\":[7]}],\"Columns\":[" + IdColumn + "]}");
        Assert.Equal(7, late.Rows[0]["x"]);

        // Without Columns the rows are dropped, but the table name is kept.
        var noColumns = JsonParams.DeserializeDataTable("{\"TableName\":\"t\",\"Rows\":[{\"ItemArray\":[7]}]}");
        Assert.Equal("t", noColumns.TableName);
        Assert.Empty(noColumns.Rows);

        // A column type such as System.IO.FileInfo is refused with JsonSerializationException.
        Assert.Throws<JsonSerializationException>(() => JsonParams.DeserializeDataTable(
            "{\"Columns\":[{\"ColumnName\":\"x\",\"DataType\":\"System.IO.FileInfo\"}]}"));
        // More cells than columns raise ArgumentException.
        Assert.Throws<ArgumentException>(() => JsonParams.DeserializeDataTable(
            "{\"Columns\":[" + IdColumn + "],\"Rows\":[{\"ItemArray\":[1,2]}]}"));

        // A row object without ItemArray still adds a row whose cells are DBNull.
        var noItems = JsonParams.DeserializeDataTable("{\"TableName\":\"t\",\"Columns\":[" + IdColumn + "],\"Rows\":[{},{\"ItemArray\":[4]}]}");
        Assert.Equal(2, noItems.Rows.Count);
        Assert.Equal(DBNull.Value, noItems.Rows[0]["x"]);
        Assert.Equal(4, noItems.Rows[1]["x"]);
    }

    [Fact]
    public void DataSetReadingRules()
    {
        // A non-array Tables value gives an empty set but keeps the name.
        var notArray = JsonParams.DeserializeDataSet("{\"DataSetName\":\"s\",\"Tables\":\"none\"}");
        Assert.Equal("s", notArray.DataSetName);
        Assert.Empty(notArray.Tables);

        // Property order is free, and unknown properties such as "Extra" are skipped.
        var reordered = JsonParams.DeserializeDataSet("{\"Tables\":[{\"TableName\":\"t\"}],\"Extra\":1,\"DataSetName\":\"s\"}");
        Assert.Equal("s", reordered.DataSetName);
        Assert.Equal("t", Assert.Single(reordered.Tables.Cast<DataTable>()).TableName);
    }
}
