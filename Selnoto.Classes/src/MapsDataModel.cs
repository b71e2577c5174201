/*
 * Data model named "Maps" that declares no tables of its own.
 */
using ObmeLor.Clients;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class MapsDataModel : DataModel
    {

        public override string Name => "Maps";
    }
}
