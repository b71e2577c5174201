/*
 * A job link that carries only the ID, job number and name. The ID has no editor, the job number
 * is a hidden code field and the name is read-only. Each setter skips unchanged values, comparing
 * strings ordinally.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
	public class LightJobLink : EntityLink<Job>
	{
		private Guid _id;
		[NullEditor]
		public override Guid ID { get { return GetValue(ref _id); } set { if(_id == value) return; SetValue(ref _id, value); } }

		private string _jobNumber;
		[CodeEditor(Visible=Visible.None)]
		public string JobNumber { get { return GetValue(ref _jobNumber); } set { if(string.Equals(_jobNumber, value, StringComparison.Ordinal)) return; SetValue(ref _jobNumber, value); } }

		private string _name;
		[TextBoxEditor(Editable = Editable.ReadOnly)]
		public string Name { get { return GetValue(ref _name); } set { if(string.Equals(_name, value, StringComparison.Ordinal)) return; SetValue(ref _name, value); } }
	}
}
