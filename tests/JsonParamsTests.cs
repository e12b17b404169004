/*
 * Tests JsonParams against one shared parameter object that holds a value of each read type, plus
 * a table in column-and-row form and a data set wrapping it. One test reads each key with a Get
 * method and expects ArgumentNullException on a missing key. Another shows that the TryGet methods
 * give null for a missing key. The last checks the static deserializers on null, empty and valid
 * text.
 */
using System;
using System.Data;
using Torvoza.Json;
using Xunit;

public class JsonParamsTests
{
    /// <summary>
    /// One Int32 column x with a single row holding 4; columns carry CLR type names and rows are
    /// item arrays.
    /// </summary>
    private const string Table = "{\"TableName\":\"t\",\"Columns\":[{\"ColumnName\":\"x\",\"DataType\":\"System.Int32\"}],\"Rows\":[{\"ItemArray\":[4]}]}";

    /// <summary>
    /// Shared by all tests, which only read it; l holds 8000000000, beyond Int32 range, so it needs
    /// GetLong.
    /// </summary>
    private static readonly JsonParams Params = new JsonParams("{\"b\":true,\"m\":1.5,\"d\":\"2000-01-02 03:04:05.678\",\"i\":7,"
        + "\"l\":8000000000,\"f\":2.5,\"h\":3,\"s\":\"x\",\"t\":" + Table + ",\"ds\":{\"DataSetName\":\"s\",\"Tables\":[" + Table + "]},"
        + "\"a\":[1,2]}");

    [Fact]
    public void GetReadsEachTypeAndThrowsOnMissingKey()
    {
        Assert.True(Params.GetBool("b"));
        Assert.Equal(1.5m, Params.GetDecimal("m"));
        // The text date has a space instead of T and carries milliseconds, which must come back as
        // 678.
        Assert.Equal(new DateTime(2000, 1, 2, 3, 4, 5, 678), Params.GetDateTime("d"));
        Assert.Equal(7, Params.GetInt("i"));
        Assert.Equal(8000000000L, Params.GetLong("l"));
        Assert.Equal(2.5, Params.GetDouble("f"));
        Assert.Equal((short)3, Params.GetShort("h"));
        Assert.Equal("x", Params.GetString("s"));
        // The cell equals boxed int 4 only if the column is rebuilt as Int32 from its DataType
        // name.
        Assert.Equal(4, Params.GetDataTable("t").Rows[0]["x"]);
        Assert.Equal(4, Params.GetDataSet("ds").Tables["t"].Rows[0]["x"]);
        Assert.Equal(new[] { 1, 2 }, Params.GetValue<int[]>("a"));
        Assert.Throws<ArgumentNullException>(() => Params.GetInt("missing"));
    }

    [Fact]
    public void TryGetReadsPresentKeysAndGivesNullForAbsentOnes()
    {
        Assert.Equal(7, Params.TryGetInt("i"));
        Assert.Equal(new DateTime(2000, 1, 2, 3, 4, 5, 678), Params.TryGetDateTime("d"));
        Assert.Equal("s", Params.TryGetDataSet("ds").DataSetName);
        Assert.Null(Params.TryGetBool("missing"));
        Assert.Null(Params.TryGetDecimal("missing"));
        Assert.Null(Params.TryGetDateTime("missing"));
        Assert.Null(Params.TryGetInt("missing"));
        Assert.Null(Params.TryGetLong("missing"));
        Assert.Null(Params.TryGetDouble("missing"));
        Assert.Null(Params.TryGetShort("missing"));
        Assert.Null(Params.TryGetString("missing"));
        Assert.Null(Params.TryGetDataTable("missing"));
        Assert.Null(Params.TryGetDataSet("missing"));
        // For int the absent key gives 0, not null.
        Assert.Equal(0, Params.TryGetValue<int>("missing"));
    }

    [Fact]
    public void DeserializeGivesNullForEmptyText()
    {
        // Null and empty text both give null rather than throwing.
        Assert.Null(JsonParams.DeserializeDataTable(null));
        Assert.Null(JsonParams.DeserializeDataSet(""));
        Assert.Equal(4, JsonParams.DeserializeDataTable(Table).Rows[0]["x"]);
        Assert.Equal("s", JsonParams.DeserializeDataSet("{\"DataSetName\":\"s\",\"Tables\":[" + Table + "]}").DataSetName);
    }
}
