using ObmeLor.IO;
using PrivaTor.AdvancedTools;
using PrivaTor.Dashboards;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Wpf;
using Syncfusion.Pdf.Barcode;
using Syncfusion.SfSkinManager;
using Syncfusion.Windows.Tools.Controls;

namespace PrivaTor
{
}
