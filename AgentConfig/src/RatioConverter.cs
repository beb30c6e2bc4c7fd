/*
 * Scales a numeric binding value by a numeric parameter and returns text; one shared instance
 * serves every XAML use.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace AgentConfig
{
  [ValueConversion(typeof(string), typeof(string))]
  public class RatioConverter : MarkupExtension, IValueConverter
  {
    private static RatioConverter _instance;

    /// <summary>
    /// The parameter is parsed invariantly, so "0.5" with value 200 gives "100"; the value uses
    /// current culture.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
      (System.Convert.ToDouble(value) * System.Convert.ToDouble(parameter, CultureInfo.InvariantCulture))
      .ToString("G0", CultureInfo.InvariantCulture);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
      throw new NotImplementedException();

    public override object ProvideValue(IServiceProvider serviceProvider) => _instance ?? (_instance = new RatioConverter());
  }
}
