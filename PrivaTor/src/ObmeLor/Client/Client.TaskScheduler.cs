using Selnoto.TaskScheduler.Shared;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace ObmeLor.Client
{
}
