/*
 * Lets Dapper store a Guid as its 36-character text form and read text or a 16-byte blob back into
 * a Guid.
 */
using Dapper;

namespace NovelistAI.Data;

public class DapperGuidHandler : SqlMapper.TypeHandler<Guid>
{
    public override void SetValue(System.Data.IDbDataParameter parameter, Guid value)
    {
        parameter.DbType = System.Data.DbType.String;
        parameter.Size = 36;
        parameter.Value = value.ToString();
    }

    public override Guid Parse(object value)
    {
        if (value == null) return Guid.Empty;
        if (value is byte[] bytes && bytes.Length == 16)
            return new Guid(bytes);
        // Text that does not parse gives Guid.Empty instead of throwing, and so does DBNull, whose
        // text is empty.
        return Guid.TryParse(value.ToString(), out var g) ? g : Guid.Empty;
    }
}
