/*
 * Fetches the visible custom modules for a section and data model, sorted by name, and pairs each
 * one with a thumbnail image. Thumbnail documents are loaded in one batched query, and each
 * module's bytes are then converted to a bitmap. A module with no usable image gets a pencil icon
 * instead. The string overload chains the query step and the thumbnail step.
 */
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;

using static ObmeLor.Core.FilterBuilder;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using PRS.Shared;
using System.Windows.Media;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor
{
    public static class CustomModuleUtils
    {
        public static List<CustomModule> LoadCustomModules(string section, DataModel model)
        {
            return new Client<CustomModule>().Query(
                Filter<CustomModule>.Where(x => x.Section).IsEqualTo(section)
                    .And(x => x.DataModel).IsEqualTo(model.Name)
                    .And(x => x.Visible).IsEqualTo(true),
                null,
                new SortOrder<CustomModule>(x => x.Name))
                .ToObjects<CustomModule>().ToList();
        }

        /// <summary>
        /// Lazily yields one pair per module in input order. Images are decoded as the sequence is
        /// enumerated, and a decode failure falls back to the pencil icon instead of ending the
        /// sequence.
        /// </summary>
        public static IEnumerable<Tuple<CustomModule, ImageSource>> LoadCustomModuleThumbnails(IList<CustomModule> modules)
        {
            var thumbnails =  modules.Where(x => x.Thumbnail.IsValid()).Select(x => x.Thumbnail.ID).ToArray();

            // Skips the document query entirely when no module has a valid thumbnail reference.
            var thumbs = thumbnails.Any()
                ? new Client<Document>().Load(Filter<Document>.Where(x => x.ID).InList(thumbnails))
                : Array.Empty<Document>();

            foreach (var module in modules)
            {
                ImageSource image;
                try
                {
                    // Matches by ID within the batch; a module whose document is missing or has no
                    // bytes gets the fallback icon.
                    var thumb = thumbs.FirstOrDefault(x => x.ID.Equals(module.Thumbnail.ID));
                    if (thumb != null && thumb.Data.Length > 0)
                    {
                        image = (new System.Drawing.ImageConverter().ConvertFrom(thumb.Data) as System.Drawing.Bitmap)?.AsBitmapImage()
                            ?? Lucide.pencil;
                    } else
                        image = Lucide.pencil;

                }
                catch
                {
                    image = Lucide.pencil;
                }
                yield return new Tuple<CustomModule, ImageSource>(module, image);
            }
        }

        public static IEnumerable<Tuple<CustomModule, ImageSource>> LoadCustomModuleThumbnails(string section, DataModel model)
        {
            return LoadCustomModuleThumbnails(LoadCustomModules(section, model));
        }
    }
}
