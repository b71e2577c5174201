using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.WPF;

namespace PrivaTor
{
}
