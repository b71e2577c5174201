/*
 * Holds one card on the manufacturing kanban board. ID, ColorKey, Title, Description, Tags,
 * Category, Assignee and Checked raise PropertyChanged from their setters. The other properties
 * are plain auto-properties, and [DoNotNotify] stops PropertyChanged weaving from adding
 * notifications to them. Setting PacketID also sets ID, and setting GroupName sets the group
 * band's visibility and the corner radii.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using PropertyChanged;

namespace PrivaTor;

[DoNotNotify]
public class ManufacturingKanban : INotifyPropertyChanged
{


	private bool _checked;

	public int Quantity { get; set; }
	public string JobName { get; set; }
	public DateTime CreatedDate { get; set; }
	public DateTime DueDate { get; set; }
	public ImageSource Image { get; set; }

	public bool Checked
	{
		get => _checked;
		set
		{
			_checked = value;
			OnPropertyChanged("Checked");
		}
	}

	public Guid SetoutID { get; set; }
	public string Status { get; set; }
	public object SelectedColor { get; set; }
	public object SharedColor { get; set; }
	public bool IsSelected { get; set; }
	public bool IsTracking { get; set; }
	public string Template { get; set; }
	public string Flags { get; set; }
	public string Trolleys { get; set; }
	public object OrderColor { get; set; }
	public string OrderStatus { get; set; }
	public string Consignment { get; set; }
    public TimeSpan Time { get; set; }
    public double PercentageComplete { get; set; }
	public string Issues { get; set; }
	public ImageSource IssuesImage { get; set; }
	public Guid TemplateID { get; set; }
	public Guid GroupID { get; set; }

	/// <summary>
	/// ID always holds the string form of the packet Guid, and assigning PacketID raises a change
	/// for ID.
	/// </summary>
	public Guid PacketID
	{
		get => _packetID;
		set
		{
			_packetID = value;
			ID = value.ToString();
		}
	}


	private Guid _packetID;
	private string _id;
	private string _colorKey;
	private string _title;
	private string _description;
	/// <summary>
	/// Tags starts as an empty array, so a new card never exposes null tags.
	/// </summary>
	private string[] _tags = Array.Empty<string>();
	private object _category;
	private string _assignee;


	public string ID
	{
		get => _id;
		set
		{
			_id = value;
			OnPropertyChanged("ID");
		}
	}

	public string ColorKey
	{
		get => _colorKey;
		set
		{
			_colorKey = value;
			OnPropertyChanged("ColorKey");
		}
	}

	public string Title
	{
		get => _title;
		set
		{
			_title = value;
			OnPropertyChanged("Title");
		}
	}

	public string Description
	{
		get => _description;
		set
		{
			_description = value;
			OnPropertyChanged("Description");
		}
	}

	public string[] Tags
	{
		get => _tags;
		set
		{
			_tags = value;
			OnPropertyChanged("Tags");
		}
	}

	public object Category
	{
		get => _category;
		set
		{
			_category = value;
			OnPropertyChanged("Category");
		}
	}

	public string Assignee
	{
		get => _assignee;
		set
		{
			_assignee = value;
			OnPropertyChanged("Assignee");
		}
	}

	public CornerRadius MainSectionRadius { get; set; }
	public CornerRadius LeftSectionRadius { get; set; }
	public Visibility GroupVisibility { get; set; }

	string groupname;
	/// <summary>
	/// A blank or whitespace name hides the group band, and both sections keep rounded corners on
	/// their outer side: 5,0,0,5 on the left and 0,5,5,0 on the main section. A non-blank name
	/// shows the band and leaves only the top outer corners rounded. None of these setters raise
	/// PropertyChanged.
	/// </summary>
	public string GroupName
	{
		get => groupname;
		set
		{
			groupname = value;
			if (String.IsNullOrWhiteSpace(groupname))
			{
				GroupVisibility = Visibility.Hidden;
				LeftSectionRadius = new CornerRadius(5, 0, 0, 5);
				MainSectionRadius = new CornerRadius(0, 5, 5, 0);
			}
			else
			{
				GroupVisibility = Visibility.Visible;
				LeftSectionRadius = new CornerRadius(5, 0, 0, 0);
				MainSectionRadius = new CornerRadius(0, 5, 0, 0);
			}
		}
	}

	/// <summary>
	/// The defaults match the blank-GroupName case, so a card with no group looks the same as one
	/// whose group was cleared.
	/// </summary>
	public ManufacturingKanban()
	{
		GroupVisibility = Visibility.Hidden;
		LeftSectionRadius = new CornerRadius(5, 0, 0, 5);
		MainSectionRadius = new CornerRadius(0, 5, 5, 0);
	}

	public event PropertyChangedEventHandler PropertyChanged;


	/// <summary>
	/// CallerMemberName fills in the caller's name when none is given; the setters in this class
	/// pass the name explicitly.
	/// </summary>
	protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
	{
#pragma warning disable CS8620
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
#pragma warning restore CS8620
	}
}
