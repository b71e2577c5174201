using ObmeLor.Core;
using ObmeLor.Rpc;
using Selnoto.Classes;

namespace ObmeLor.Client
{
}
