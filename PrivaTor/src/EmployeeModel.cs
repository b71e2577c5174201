/*
 * Holds one employee's identifier, name, image and thumbnail identifier as settable properties,
 * all filled by one constructor.
 */
using System.Windows.Media;
using ObmeLor.Client;
using ObmeLor.Core;

namespace PrivaTor;

public class EmployeeModel
{
    public Guid ID { get; set; }
    public string Name { get; set; }
    public ImageSource Image { get; set; }
    public Guid ThumbnailID { get; set; }

    public EmployeeModel(Guid id, string name, Guid thumbnail, ImageSource image)
    {
        ID = id;
        Name = name;
        Image = image;
        ThumbnailID = thumbnail;
    }
}
