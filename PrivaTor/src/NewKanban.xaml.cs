using ObmeLor.Core;
using System.Windows;

namespace PrivaTor
{
}
