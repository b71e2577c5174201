using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Windows;
using ObmeLor.Core;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;

namespace ObmeLor.WPF
{
}
