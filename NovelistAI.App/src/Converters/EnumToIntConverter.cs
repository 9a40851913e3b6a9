/*
 * Maps an enum property to an int and back for bindings, falling back to 0 on input it doesn't
 * handle.
 */
using System.Globalization;
using System.Windows.Data;

namespace NovelistAI.App.Converters;

/// <summary>枚举与 int 双向转换器，供 RadioButton 绑定枚举属性使用</summary>
public class EnumToIntConverter : IValueConverter
{
    /// <summary>枚举值转 int</summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is null) return 0;
        // 值是枚举或 int 时转为 int，其它类型回退为 0
        return value is Enum or int ? System.Convert.ToInt32(value) : 0;
    }

    /// <summary>int 转回枚举</summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only an int value with an enum target type is converted; anything else returns a boxed
        // int 0.
        if (value is int i && targetType is not null && targetType.IsEnum)
        {
            return Enum.ToObject(targetType, i);
        }
        return 0;
    }
}
