/*
 * Lets Dapper store a List<string> as one JSON array in a text column and read it back as a list.
 */
using Dapper;
using System.Text.Json;

namespace NovelistAI.Data;

public class StringListTypeHandler : SqlMapper.TypeHandler<List<string>>
{
    public override void SetValue(System.Data.IDbDataParameter parameter, List<string> value)
    {
        parameter.DbType = System.Data.DbType.String;
        // Null and empty both write "[]", and ["a","b"] is stored as that exact JSON text, so
        // reads cannot tell null from empty.
        parameter.Value = value is null || value.Count == 0 ? "[]" : JsonSerializer.Serialize(value);
    }

    public override List<string> Parse(object value)
    {
        if (value is null) return new List<string>();
        var text = value.ToString();
        if (string.IsNullOrEmpty(text)) return new List<string>();
        // A JSON null or malformed text reads back as an empty list, so deserialization errors
        // never reach the caller.
        try { return JsonSerializer.Deserialize<List<string>>(text) ?? new List<string>(); }
        catch { return new List<string>(); }
    }
}
