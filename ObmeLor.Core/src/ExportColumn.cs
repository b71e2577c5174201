/*
 * Stores one export column: the source property path, header text and optional format string.
 */
namespace ObmeLor.Core
{
    [UserTracking(false)]
    public class ExportColumn : Entity, ILicense<CoreLicense>
    {
        public string Property { get; set; }
        public string Name { get; set; }
        public string Format { get; set; }
    }
}
