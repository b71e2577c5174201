/*
 * Turns a milestone stored as a serialized string into display values for WPF bindings, and the
 * converter parameter picks which field to return. Each case deserializes the bound value again
 * through GetBlock, after ValidJson has only checked that the value is not null and not an empty
 * string. Any exception, such as malformed text or a status missing from StatusColors, comes back
 * as the exception message instead of being thrown. ConvertBack does not decode anything; it
 * returns the parameter unless the value is boolean false.
 */
using System;
using System.Collections.Generic;
using ObmeLor.WPF;

namespace PrivaTor
{
	/// <summary>
	/// Target shape that GetBlock deserializes the bound value into.
	/// </summary>
	public class JobDocumentSetMileStoneBlock
	{
		public Guid ID { get; set; }
		public string Revision { get; set; }
		public Selnoto.Classes.JobDocumentSetMileStoneStatus Status { get; set; }
		public DateTime Date { get; set; }
		public string Notes { get; set; }
		public int Attachments { get; set; }
		public int Kanbans { get; set; }
		public string Watermark { get; set; }
	}

	public class JobDocumentSetMileStoneConverter : System.Windows.Data.IValueConverter
	{
		public object Convert(object value, Type t, object parameter, System.Globalization.CultureInfo culture)
		{
			try
			{
				// A parameter that is not a string becomes null here and matches no case.
				switch (parameter as string)
				{
					case "ID":
						return (ValidJson(value)) ? GetBlock(value).ID : Guid.Empty;
					case "Revision":
						if (ValidJson(value))
						{
							// A revision "B" displays as "Rev B"; a blank or whitespace revision
							// displays as "--".
							return string.IsNullOrWhiteSpace(GetBlock(value).Revision) ? "--" : $"Rev {GetBlock(value).Revision}";
						}
						else
							return "";
					case "Status":
						return (ValidJson(value)) ? ObmeLor.Core.CoreUtils.SplitCamelCase(GetBlock(value).Status.ToString()) : "";
                    case "Color":
                        // A status with no StatusColors entry throws a KeyNotFoundException, which
                        // the catch turns into its message text; a missing value gives white.
                        return (ValidJson(value)) ? StatusColors[GetBlock(value).Status].ColorToString() : System.Drawing.Color.White.ColorToString();
                    case "Date":
						// Formats as day, abbreviated month and two-digit year using the current
						// thread culture; the culture argument is not used.
						return (ValidJson(value)) ? string.Format("{0:dd MMM yy}", GetBlock(value).Date) : "";
					case "Notes":
						return (ValidJson(value)) ? GetBlock(value).Notes : "";
					case "NotesColor":
						return (ValidJson(value) && !string.IsNullOrWhiteSpace(GetBlock(value).Notes)) ? System.Drawing.Color.Orchid.ColorToString() : System.Drawing.Color.Transparent.ColorToString();
					case "Kanbans":
                        // Returns Visibility member names as strings, visible only when the
                        // milestone has at least one kanban.
                        return (ValidJson(value) && GetBlock(value).Kanbans > 0) ? "Visible" : "Collapsed";
					
				}
				// An unmatched parameter echoes its own text; a null parameter throws here and the
				// catch returns the message.
				return parameter.ToString();
			}
			catch (Exception ex)
			{
				return ex.Message;
			}
		}

		private static JobDocumentSetMileStoneBlock GetBlock(object value)
		{
			return ObmeLor.Core.Serialization.Deserialize<JobDocumentSetMileStoneBlock>(value.ToString());
		}

		/// <summary>
		/// Only null and "" are rejected; whitespace or malformed text passes through and can fail
		/// in Deserialize.
		/// </summary>
		private bool ValidJson(object value)
		{
			if (value == null)
				return false;
			else if ("".Equals(value))
				return false;
			return true;
		}

		/// <summary>
		/// Public, static and mutable, so changes affect every converter instance; the Color case
		/// reads it.
		/// </summary>
		public static Dictionary<Selnoto.Classes.JobDocumentSetMileStoneStatus, System.Drawing.Color> StatusColors = new Dictionary<Selnoto.Classes.JobDocumentSetMileStoneStatus, System.Drawing.Color>() {
			{ Selnoto.Classes.JobDocumentSetMileStoneStatus.Issued, System.Drawing.Color.Red },
			{ Selnoto.Classes.JobDocumentSetMileStoneStatus.ForReview, System.Drawing.Color.LightSalmon },
			{ Selnoto.Classes.JobDocumentSetMileStoneStatus.AreYouFinished, System.Drawing.Color.LightYellow },
			{ Selnoto.Classes.JobDocumentSetMileStoneStatus.AwaitingApproval, System.Drawing.Color.Silver },
			{ Selnoto.Classes.JobDocumentSetMileStoneStatus.AwaitingQuote, System.Drawing.Color.Silver },
			{ Selnoto.Classes.JobDocumentSetMileStoneStatus.Closed, System.Drawing.Color.Plum },
			{ Selnoto.Classes.JobDocumentSetMileStoneStatus.Approved, System.Drawing.Color.LightGreen },
			{ Selnoto.Classes.JobDocumentSetMileStoneStatus.Instruction, System.Drawing.Color.Gray },
			{ Selnoto.Classes.JobDocumentSetMileStoneStatus.NoStatus, System.Drawing.Color.Gray}
		};

		public object ConvertBack(object value, Type t, object parameter, System.Globalization.CultureInfo culture)
		{
			// Any value other than boolean false returns the parameter; false returns UnsetValue,
			// so no value is written back.
			if (!value.Equals(false))
				return parameter;
			else
				return System.Windows.DependencyProperty.UnsetValue;
		}
	}
}
