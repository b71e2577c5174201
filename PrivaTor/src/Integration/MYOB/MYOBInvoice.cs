using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using MYOB.AccountRight.SDK.Contracts.Sale;
using Time = PrivaTor.Common.Util.Time;

namespace PrivaTor.Integration.MYOB
{
}
