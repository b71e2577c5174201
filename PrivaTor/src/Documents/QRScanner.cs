using PrivaTor.Integrations.Logikal;
using ObmeLor.Integration.Logikal;
using ZXing;

namespace PrivaTor.Documents
{
}
