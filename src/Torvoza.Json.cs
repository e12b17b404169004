/*
 * Converts objects, DataTables and DataSets to and from JSON with Newtonsoft.Json, and wraps a
 * parsed JSON object so values can be fetched by key. Converter builds one settings object and
 * serializer in its static constructor, registering a fixed date format and the two converters
 * below. DataSetConverter writes a set as its name plus an array of tables and hands each table to
 * DataTableConverter, whose ReadTable and WriteTable are public for that use. JsonParams parses
 * its input once; each getter looks up one key and converts that token, going through Converter
 * for tables, sets and arbitrary types.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Torvoza.Json
{
    /// <summary>
    /// Both fields are set only in the static constructor, before any member runs. The string
    /// overloads use the settings, and the JToken overload uses the serializer built from them.
    /// </summary>
    public static class Converter
    {
        private static readonly JsonSerializerSettings _jsonSerializerSettings;
        private static readonly JsonSerializer _jsonSerializer;

        static Converter()
        {
            _jsonSerializerSettings = new JsonSerializerSettings();
            // The format has milliseconds and no time zone or offset part, so a DateTime's Kind
            // and a DateTimeOffset's offset are not written.
            _jsonSerializerSettings.Converters.Add(new IsoDateTimeConverter
            {
                DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff"
            });
            // Both unqualified names resolve to the classes in this namespace, not the same-named
            // ones in Newtonsoft.Json.Converters, because members of the enclosing namespace take
            // precedence over using directives.
            _jsonSerializerSettings.Converters.Add(new DataTableConverter());
            _jsonSerializerSettings.Converters.Add(new DataSetConverter());
            // Created from the finished settings, so JToken input sees the same converters and
            // date format as string input.
            _jsonSerializer = JsonSerializer.Create(_jsonSerializerSettings);
        }

        public static T DeserializeObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, _jsonSerializerSettings);
        }

        /// <summary>
        /// ToObject is an instance method, so a null jt throws here; the JsonParams Try methods
        /// check for null before calling.
        /// </summary>
        public static T DeserializeObject<T>(JToken jt)
        {
            return jt.ToObject<T>(_jsonSerializer);
        }

        public static string SerializeObject(object value)
        {
            return JsonConvert.SerializeObject(value, _jsonSerializerSettings);
        }

        /// <summary>
        /// Builds fresh settings on each call, with the same converters plus the requested null
        /// handling, so the shared settings are never changed. With NullValueHandling.Ignore,
        /// properties whose value is null are left out. Cells inside a row's ItemArray are array
        /// items, not properties, so they are still written.
        /// </summary>
        public static string SerializeObject(object value, NullValueHandling hand)
        {
            var jsonSerializerSettings = new JsonSerializerSettings();
            jsonSerializerSettings.Converters.Add(new IsoDateTimeConverter
            {
                DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff"
            });
            jsonSerializerSettings.Converters.Add(new DataTableConverter());
            jsonSerializerSettings.Converters.Add(new DataSetConverter());
            jsonSerializerSettings.NullValueHandling=hand;
            return JsonConvert.SerializeObject(value, jsonSerializerSettings);
        }

    }

    /// <summary>
    /// Reads and writes a DataSet as an object with a DataSetName string and a Tables array, where
    /// each element has DataTableConverter's shape.
    /// </summary>
    public class DataSetConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // Derived types pass this check too, but ReadJson builds a plain DataSet whatever
            // objectType is.
            return typeof(DataSet).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Any token other than null is taken to be the set's StartObject. The loop ends at the
            // matching EndObject because every nested value is consumed inside the switch.
            if (reader.TokenType == JsonToken.Null)
                return null;
            var ds = new DataSet();
            DataTable[] tables = null;
            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.EndObject)
                    break;
                if (reader.TokenType != JsonToken.PropertyName) continue;
                // The reader sits on a property name here; each case must advance past that
                // property's value, and unknown names skip their whole value.
                switch (reader.Value.ToString())
                {
                    case "DataSetName":
                        ds.DataSetName = reader.ReadAsString();
                        break;
                    case "Tables":
                        tables = ReadTables(reader, serializer);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // Tables are attached only after the whole object is read, so Tables may appear before
            // or after DataSetName. Adding two tables with the same name throws.
            if (tables != null)
            {
                ds.Tables.AddRange(tables);
            }
            return ds;
        }

        private DataTable[] ReadTables(JsonReader reader, JsonSerializer serializer)
        {
            // Reads the token after the property name. For anything but an array it returns null,
            // and the set gets no tables.
            if (reader.Read() && reader.TokenType == JsonToken.StartArray)
            {
                var tables = new List<DataTable>();
                var tableConverter = new DataTableConverter();
                while(reader.Read())
                {
                    if (reader.TokenType == JsonToken.EndArray)
                        break;
                    if (reader.TokenType == JsonToken.StartObject)
                    {
                        // ReadTable leaves the reader on the table's EndObject, so the next Read
                        // reaches the following table or the closing EndArray.
                        tables.Add(tableConverter.ReadTable(reader, serializer));
                    }
                }
                return tables.ToArray();
            }
            return null;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Only the set's name and its tables are written. ReadJson does not depend on their
            // order.
            var ds = (DataSet)value;
            writer.WriteStartObject();
            writer.WritePropertyName("DataSetName");
            writer.WriteValue(ds.DataSetName);
            writer.WritePropertyName("Tables");
            WriteTables(ds.Tables, writer, serializer);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Each table goes through WriteTable with the caller's serializer, so cell values use that
        /// serializer's converters and date format.
        /// </summary>
        public void WriteTables(DataTableCollection tables, JsonWriter writer, JsonSerializer serializer)
        {
            var tableConverter = new DataTableConverter();
            writer.WriteStartArray();
            foreach (DataTable d in tables)
            {
                tableConverter.WriteTable(d, writer, serializer);
            }
            writer.WriteEndArray();
        }
    }

    /// <summary>
    /// The JSON shape is an object with a TableName, a Columns array of ColumnName and DataType
    /// pairs (DataType is the full type name), and a Rows array of objects that each hold an
    /// ItemArray.
    /// </summary>
    public class DataTableConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(DataTable).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Any token other than null is handed over as the table's StartObject, which ReadTable
            // expects.
            if (reader.TokenType == JsonToken.Null)
                return null;
            return ReadTable(reader, serializer);
        }

        /// <summary>
        /// Expects the reader on the table's StartObject and stops at its matching EndObject;
        /// unknown properties are skipped with their whole value.
        /// </summary>
        public DataTable ReadTable(JsonReader reader, JsonSerializer serializer)
        {
            var dt = new DataTable();
            // Rows are buffered and added only after the loop, once every column exists, so
            // Columns may follow Rows in the JSON.
            List<Object[]> rows = null;
            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.EndObject)
                    break;
                if (reader.TokenType != JsonToken.PropertyName) continue;
                switch (reader.Value.ToString())
                {
                    case "TableName":
                        dt.TableName = reader.ReadAsString();
                        break;
                    case "Columns":
                        ReadColumns(dt, reader, serializer);
                        break;
                    case "Rows":
                        rows = ReadRows(reader, serializer);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
            // With no columns, or with no Rows array, the buffered rows are dropped and an empty
            // table is returned. Example: columns Id as System.Int32 and Name as System.String,
            // with an ItemArray of 7 and "x", give the values 7 (an Int64 from the reader) and
            // "x"; Rows.Add then stores 7 as Int32.
            if (dt.Columns.Count > 0 && rows != null)
            {
                // A byte array cell is written as a base64 string and a char array cell as an array
                // of strings, so each is turned back into its column's type first.
                foreach (var r in rows.Where(r => r != null))
                    for (var i = 0; i < r.Length && i < dt.Columns.Count; i++)
                        if (dt.Columns[i].DataType.IsArray && r[i] != null)
                            r[i] = (r[i] as JToken ?? new JValue(r[i])).ToObject(dt.Columns[i].DataType);
                // Each row array is matched to columns by position, so a row with more values than
                // columns throws, and the values are converted to each column's DataType by the
                // DataTable; a row read as null gets no values, so its cells take their defaults.
                rows.ForEach(r => dt.Rows.Add(r ?? new Object[0]));
            }
            return dt;
        }

        /// <summary>
        /// Columns are added in array order, and each row value is matched to a column by that
        /// position.
        /// </summary>
        private void ReadColumns(DataTable dt, JsonReader reader, JsonSerializer serializer)
        {
            if (!reader.Read() || reader.TokenType != JsonToken.StartArray) return;
            while(reader.Read())
            {
                if (reader.TokenType == JsonToken.EndArray)
                    break;
                if (reader.TokenType == JsonToken.StartObject)
                    ReadColumn(dt, reader);
            }
        }

        /// <summary>
        /// A column object without DataType keeps DataColumn's default type, string. Adding a
        /// column whose name is already in the table throws.
        /// </summary>
        private void ReadColumn(DataTable dt, JsonReader reader)
        {
            var column = new DataColumn();
            while (reader.Read())
            {
                if(reader.TokenType == JsonToken.EndObject)
                    break;
                if (reader.TokenType != JsonToken.PropertyName) continue;
                switch (reader.Value.ToString())
                {
                    case "ColumnName":
                        column.ColumnName = reader.ReadAsString();
                        break;
                    case "DataType":
                        column.DataType = ResolveColumnType(reader.ReadAsString());
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
            dt.Columns.Add(column);
        }

        /// <summary>
        /// WriteColumns writes names that are not assembly-qualified, and Type.GetType resolves
        /// such a name only in the calling assembly or the core library. An unresolved name returns
        /// null, and that null is passed back unchanged. IsPrimitive admits the built-in numeric
        /// types, bool, char, IntPtr and UIntPtr. A resolved type outside the list, such as
        /// System.Text.StringBuilder, throws.
        /// </summary>
        private static Type ResolveColumnType(string typeName)
        {
            var type = Type.GetType(typeName);
            if (type == null || type.IsPrimitive || type == typeof(string) || type == typeof(decimal)
                || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan)
                || type == typeof(Guid) || type == typeof(byte[]) || type == typeof(char[]) || type == typeof(object))
                return type;
            throw new JsonSerializationException("Unsupported column data type: " + typeName);
        }

        /// <summary>
        /// A Rows value that is not an array gives null, so the table gets no rows. Elements of the
        /// array that are not objects are stepped over.
        /// </summary>
        private List<Object[]> ReadRows(JsonReader reader, JsonSerializer serializer)
        {
            if (!(reader.Read() && reader.TokenType == JsonToken.StartArray))
                return null;
            var list = new List<Object[]>();
            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.EndArray)
                    break;
                if(reader.TokenType == JsonToken.StartObject)
                    list.Add(ReadRow(reader));
            }
            return list;
        }

        /// <summary>
        /// Returns the cell values of one row object, taken from its ItemArray property.
        /// </summary>
        private Object[] ReadRow(JsonReader reader)
        {
            Object[] arr = null;
            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.EndObject)
                    break;
                if (reader.TokenType != JsonToken.PropertyName) continue;
                // Properties other than ItemArray are skipped with their whole value; after ItemArray
                // the loop stops before the row's EndObject, and the Rows loop then steps over that
                // token as a non-StartObject.
                if (reader.Value.ToString() != "ItemArray")
                {
                    reader.Skip();
                    continue;
                }
                arr = ReadArray(reader);
                // The break leaves the reader on the EndArray of ItemArray; a row with no
                // ItemArray yields null, which ReadTable adds as a row of default values.
                break;
            }
            return arr;
        }

        /// <summary>
        /// Returns null when ItemArray is not an array. For a scalar token, reader.Value gives the
        /// reader's value, such as a long, double, bool, string or null. JToken.ReadFrom leaves the
        /// reader on a nested array's EndArray, so the next Read moves to the following cell.
        /// </summary>
        private Object[] ReadArray(JsonReader reader)
        {
            if (!(reader.Read() && reader.TokenType == JsonToken.StartArray))
                return null;
            var list = new List<Object>();
            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.EndArray)
                    break;
                // Scalar token values are kept as they are and a nested array, such as a char array
                // cell, as a JArray; a nested object would add null for its start and end tokens
                // and misalign the columns.
                list.Add(reader.TokenType == JsonToken.StartArray ? JToken.ReadFrom(reader) : reader.Value);
            }
            return list.ToArray();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // The direct cast relies on CanConvert having admitted only DataTable types.
            WriteTable((DataTable)value, writer, serializer);
        }

        /// <summary>
        /// Writes TableName, Columns and Rows in that order. ReadTable accepts them in any order.
        /// </summary>
        public void WriteTable(DataTable dt, JsonWriter writer, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("TableName");
            writer.WriteValue(dt.TableName);
            writer.WritePropertyName("Columns");
            WriteColumns(dt.Columns, writer, serializer);
            writer.WritePropertyName("Rows");
            WriteRows(dt.Rows, writer, serializer);
            writer.WriteEndObject();
        }

        private void WriteColumns(DataColumnCollection Columns, JsonWriter writer, JsonSerializer serializer)
        {
            writer.WriteStartArray();
            foreach (DataColumn c in Columns)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("ColumnName");
                writer.WriteValue(c.ColumnName);
                writer.WritePropertyName("DataType");
                // Only the column name and the type's FullName are written; ResolveColumnType
                // reads the type name back.
                writer.WriteValue(c.DataType.FullName);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }

        private void WriteRows(DataRowCollection Rows, JsonWriter writer, JsonSerializer serializer)
        {
            writer.WriteStartArray();
            foreach (DataRow row in Rows)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("ItemArray");
                // ItemArray is serialized through the passed serializer, so its converters apply.
                // A DateTime cell uses the fixed format when the serializer comes from Converter,
                // and a byte array cell becomes a base64 string, which ReadTable turns back into
                // bytes.
                serializer.Serialize(writer, row.ItemArray);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
    }

    /// <summary>
    /// Parses the JSON once with default settings, not Converter's. The getters read single
    /// properties of that object, using Value&lt;T&gt; for simple types and Converter for tables,
    /// sets and arbitrary T.
    /// </summary>
    public class JsonParams
    {
        private JObject _paramsObject;

        public JObject ParamsObject
        {
            get { return _paramsObject; }
        }

        public JsonParams(string json)
        {
            // The as cast leaves the field null when the text parses to an array or a scalar, and
            // every getter then dereferences it.
            _paramsObject = JsonConvert.DeserializeObject(json) as JObject;
        }

        #region 获取数据

        /// <summary>
        /// The Get methods do not check for an absent key, unlike the Try methods below.
        /// </summary>
        public bool GetBool(string key)
        {
            return _paramsObject[key].Value<bool>();
        }

        public decimal GetDecimal(string key)
        {
            return _paramsObject[key].Value<decimal>();
        }

        public DateTime GetDateTime(string key)
        {
            return _paramsObject[key].Value<DateTime>();
        }

        public DataTable GetDataTable(string key)
        {
            // Goes through Converter's shared serializer so that this namespace's
            // DataTableConverter reads the token.
            return Converter.DeserializeObject<DataTable>(_paramsObject[key]);
        }

        public DataSet GetDataSet(string key)
        {
            return Converter.DeserializeObject<DataSet>(_paramsObject[key]);
        }

        public int GetInt(string key)
        {
            return _paramsObject[key].Value<int>();
        }

        public long GetLong(string key)
        {
            return _paramsObject[key].Value<long>();
        }

        public double GetDouble(string key)
        {
            return _paramsObject[key].Value<double>();
        }

        public short GetShort(string key)
        {
            return _paramsObject[key].Value<short>();
        }

        public string GetString(string key)
        {
            return _paramsObject[key].Value<string>();
        }

        /// <summary>
        /// Any T, including collections and nullable types, is deserialized with the shared
        /// settings and converters.
        /// </summary>
        public T GetValue<T>(string key)
        {
            return Converter.DeserializeObject<T>(_paramsObject[key]);
        }

        #endregion

        #region 尝试获取数据

        /// <summary>
        /// Only an absent key gives null here. A key present with a JSON null value yields a
        /// non-null JValue, so the conversion still runs.
        /// </summary>
        public bool? TryGetBool(string key)
        {
            var v = _paramsObject[key];
            if (v == null) return null;
            return v.Value<bool>();
        }

        public decimal? TryGetDecimal(string key)
        {
            var v = _paramsObject[key];
            if (v == null) return null;
            return v.Value<decimal>();
        }

        public DateTime? TryGetDateTime(string key)
        {
            var v = _paramsObject[key];
            if (v == null) return null;
            return v.Value<DateTime>();
        }

        public DataTable TryGetDataTable(string key)
        {
            var v = _paramsObject[key];
            if (v == null) return null;
            // The null check comes first because Converter.DeserializeObject calls ToObject on the
            // token itself.
            return Converter.DeserializeObject<DataTable>(v);
        }

        public DataSet TryGetDataSet(string key)
        {
            var v = _paramsObject[key];
            if (v == null) return null;
            return Converter.DeserializeObject<DataSet>(v);
        }

        public int? TryGetInt(string key)
        {
            var v = _paramsObject[key];
            if (v == null) return null;
            return v.Value<int>();
        }

        public long? TryGetLong(string key)
        {
            var v = _paramsObject[key];
            if (v == null) return null;
            return v.Value<long>();
        }

        public double? TryGetDouble(string key)
        {
            var v = _paramsObject[key];
            if (v == null) return null;
            return v.Value<double>();
        }

        public short? TryGetShort(string key)
        {
            var v = _paramsObject[key];
            if (v == null) return null;
            return v.Value<short>();
        }

        public string TryGetString(string key)
        {
            var v = _paramsObject[key];
            if (v == null) return null;
            return v.Value<string>();
        }

        /// <summary>
        /// For a value type T, an absent key gives its default, for example 0 for int, so an absent
        /// key looks the same as a stored zero.
        /// </summary>
        public T TryGetValue<T>(string key)
        {
            var v = _paramsObject[key];
            if (v == null) return default(T);
            return Converter.DeserializeObject<T>(v);
        }

        #endregion

        #region static

        /// <summary>
        /// Null or empty text gives a null table without reaching the parser; text that is only
        /// whitespace is still parsed.
        /// </summary>
        public static DataTable DeserializeDataTable(string json)
        {
            if (String.IsNullOrEmpty(json))
                return null;
            return Converter.DeserializeObject<DataTable>(json);
        }

        public static DataSet DeserializeDataSet(string json)
        {
            if (String.IsNullOrEmpty(json))
                return null;
            return Converter.DeserializeObject<DataSet>(json);
        }

        #endregion
    }
}
