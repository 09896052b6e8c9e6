using System.Globalization;
using System.Windows.Data;

namespace QuaroZa.Launcher;

/// TwoWay binding between a settings field and a RadioButton's IsChecked: each chip binds
/// ConverterParameter to the value it represents, so only the matching chip ends up checked
/// and clicking it writes that value back.
public sealed class ValueEquals : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
        => string.Equals(value?.ToString(), p?.ToString(), StringComparison.Ordinal);

    public object ConvertBack(object value, Type t, object p, CultureInfo c)
    {
        if (value is not true) return Binding.DoNothing;   // unchecking the old chip is not a choice
        return t.IsEnum ? Enum.Parse(t, p.ToString()!)
            : System.Convert.ChangeType(p, t, CultureInfo.InvariantCulture);
    }
}
