using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Wpf;

namespace PrivaTor
{
}
