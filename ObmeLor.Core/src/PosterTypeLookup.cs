/*
 * Lists the poster types that serve the entity named by the first item's PostableType, adding each
 * poster's entity name with a caption.
 */
using System.Linq;

namespace ObmeLor.Core
{
    internal class PosterTypeLookup : LookupGenerator<object>
    {
        public PosterTypeLookup(object[]? items) : base(items)
        {
            var type = CoreUtils.GetEntity((items?.FirstOrDefault() as PostableSettings)!.PostableType);
            foreach (var postType in PosterUtils.GetPosters())
            {
                if (CoreUtils.GetInterfaceDefinition(postType, typeof(IPoster<,>)).GenericTypeArguments[0] == type)
                {
                    var name = CoreUtils.EntityName(postType);
                    // Captions are tried in this order: the poster class's own caption, then the
                    // first caption on any IPoster interface it implements, then the last
                    // dot-separated part of its name. So A.B.MyPoster yields MyPoster.
                    var caption =
                        CoreUtils.GetCaptionOrNull(postType, true) ??
                        (from x in postType.GetInterfaces() where CoreUtils.HasInterface(x, typeof(IPoster<,>)) select CoreUtils.GetCaptionOrNull(x, true))
                        .Where(x => x != null)
                        .FirstOrDefault() ??
                        CoreUtils.EntityName(postType).Split('.').Last();
                    AddValue(name, caption);
                }
            }
        }
    }
}
