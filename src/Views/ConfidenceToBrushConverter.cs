/*
 * Maps a numeric confidence score to a brush for WPF bindings, and a bool flag to a "Saved" or
 * "Unsaved" label. The multi-value converter takes the score from its first binding and a
 * user-assigned flag from its second. When the flag is true it returns a fixed purple brush;
 * otherwise it passes the score to a new single-value converter, so both use the same thresholds.
 * All three converters work one way only, and ConvertBack throws.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;
using System.Globalization;

namespace BelveTia.Views
{
	public class ConfidenceToBrushConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			try
			{
				if (value == null) return (SolidColorBrush)new BrushConverter().ConvertFromString("#1E293B"); // Default dark blue
				double score = value is double d ? d : System.Convert.ToDouble(value);
				
				// Bands are checked from the top down with inclusive lower bounds, so 5.9 is
				// yellow and 6.0 is green. Negative scores fall through to red, and so does NaN,
				// because it fails every >= comparison.
				if (score >= 8) return (SolidColorBrush)new BrushConverter().ConvertFromString("#0f766e"); // Teal
				else if (score >= 6) return (SolidColorBrush)new BrushConverter().ConvertFromString("#16a34a"); // Green
				else if (score >= 4) return (SolidColorBrush)new BrushConverter().ConvertFromString("#ca8a04"); // Yellow
				else if (score >= 2) return (SolidColorBrush)new BrushConverter().ConvertFromString("#f59e0b"); // Orange
				else return (SolidColorBrush)new BrushConverter().ConvertFromString("#dc2626"); // Red
			}
			catch
			{
				return (SolidColorBrush)new BrushConverter().ConvertFromString("#1E293B"); // Default dark blue
			}
		}
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

	public class ConfidenceOrUserAssignedToBrushConverter : IMultiValueConverter
	{
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			try
			{
				bool isUser = false;
				// The score stays null when the first value is missing, null or cannot convert;
				// that null then makes the single converter return the default dark blue.
				double? score = null;
				if (values != null)
				{
					// The flag only counts when the second binding yields an actual bool; any
					// other value leaves isUser false.
					if (values.Length > 1 && values[1] is bool b)
					{
						isUser = b;
					}
					if (values.Length > 0 && values[0] != null)
					{
						if (values[0] is double dd) score = dd;
						else
						{
							try { score = System.Convert.ToDouble(values[0]); } catch { score = null; }
						}
					}
				}
				
				if (isUser)
				{
					return (SolidColorBrush)new BrushConverter().ConvertFromString("#4f46e5"); // Purple for user assigned
				}
				
				var toBrush = new ConfidenceToBrushConverter();
				return toBrush.Convert(score, targetType, parameter, culture);
			}
			catch
			{
				return (SolidColorBrush)new BrushConverter().ConvertFromString("#1E293B"); // Default dark blue
			}
		}
		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

	public class UnsavedToStatusConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			try
			{
				// A value that is not a bool, such as "True", goes through Convert.ToBoolean. Null
				// converts to false and shows "Saved", and a value that cannot convert is caught
				// and also shows "Saved".
				bool isUnsaved = value is bool b ? b : System.Convert.ToBoolean(value);
				return isUnsaved ? "Unsaved" : "Saved";
			}
			catch { return "Saved"; }
		}
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
