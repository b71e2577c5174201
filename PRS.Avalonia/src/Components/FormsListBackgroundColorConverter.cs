/*
 * Three converters turn a form instance shell into list-row styling and a date label, and each
 * checks state in the same order: a non-empty Completed wins, then a non-empty Started, otherwise
 * the form counts as not started. Emptiness is judged by CoreUtils.IsEmpty. The event args class
 * just carries one shell.
 */
using System;
using ObmeLor.Avalonia.Converters;
using Avalonia.Data.Converters;
using Avalonia.Media;
using ObmeLor.Core;

namespace PRS.Avalonia.Components
{
    public class FormsListBackgroundColorConverter : AbstractConverter<IDigitalFormInstanceShell, IBrush>
    {
        protected override IBrush Convert(IDigitalFormInstanceShell value, object? parameter = null)
        {
            // A null shell gives a transparent brush instead of throwing.
            if (value == null) return new SolidColorBrush(Colors.Transparent);
            // For example, a shell with both Completed and Started set gets DimGray, because
            // Completed is tested first.
            return new SolidColorBrush(
                !CoreUtils.IsEmpty(value.Completed) ? Colors.DimGray :
                !CoreUtils.IsEmpty(value.Started) ? Colors.LightGreen :
                Colors.Coral);
        }
    }

    public class FormsListForegroundColorConverter : AbstractConverter<IDigitalFormInstanceShell, IBrush>
    {
        protected override IBrush Convert(IDigitalFormInstanceShell value, object? parameter = null)
        {
            if (value == null) return new SolidColorBrush(Colors.Transparent);
            // These colours pair with the background converter: WhiteSmoke text on DimGray rows,
            // and Black text for both the started and not-started rows.
            return new SolidColorBrush(
                !CoreUtils.IsEmpty(value.Completed) ? Colors.WhiteSmoke :
                !CoreUtils.IsEmpty(value.Started) ? Colors.Black :
                Colors.Black);
        }
    }

    public class ExistingFormStatusConverter : AbstractConverter<IDigitalFormInstanceShell, string>
    {
        /// <summary>
        /// A shared static instance lets callers reuse one converter instead of creating new ones.
        /// </summary>
        public static readonly ExistingFormStatusConverter Instance = new ExistingFormStatusConverter();

        protected override string Convert(IDigitalFormInstanceShell value, object? parameter = null)
        {
            if (value == null) return "";
            // The label falls back from Completed to Started to Created, so it shows the latest
            // stage the form has reached.
            if (CoreUtils.IsEmpty(value.Completed))
            {
                if (CoreUtils.IsEmpty(value.Started))
                {
                    // The "dd MMMM yy" format gives a two-digit day, the full month name and a
                    // two-digit year.
                    return $"{value.Created:dd MMMM yy}";
                }

                return $"{value.Started:dd MMMM yy}";
            }

            return $"{value.Completed:dd MMMM yy}";
        }
    }

    public class FormsListSearchEventArgs
    {
        public FormsListSearchEventArgs(IDigitalFormInstanceShell shell)
        {
            Shell = shell;
        }

        public IDigitalFormInstanceShell Shell { get; set; }
    }
}
