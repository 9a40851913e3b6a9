/*
 * Lets Dapper store a List<Guid> as one JSON array string in a text column and rebuild the list on
 * read.
 */
using Dapper;
using System.Text.Json;

namespace NovelistAI.Data;

public class GuidListTypeHandler : SqlMapper.TypeHandler<List<Guid>>
{
    public override void SetValue(System.Data.IDbDataParameter parameter, List<Guid> value)
    {
        parameter.DbType = System.Data.DbType.String;
        // Null and empty lists both write "[]", so a read cannot tell them apart.
        parameter.Value = value is null || value.Count == 0 ? "[]" : JsonSerializer.Serialize(value);
    }

    public override List<Guid> Parse(object value)
    {
        if (value is null) return new List<Guid>();
        var text = value.ToString();
        if (string.IsNullOrEmpty(text)) return new List<Guid>();
        // A JSON null or malformed text reads back as an empty list instead of throwing.
        try { return JsonSerializer.Deserialize<List<Guid>>(text) ?? new List<Guid>(); }
        catch { return new List<Guid>(); }
    }
}
