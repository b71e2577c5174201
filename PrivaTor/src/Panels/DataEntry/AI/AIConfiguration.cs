using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Wpf;
using PrivaTor.Configuration.AI;

namespace PrivaTor.Panels.DataEntry.AI
{
}
