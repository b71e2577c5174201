/*
 * Defines a link to an EmployeePosition that carries its ID, Code and Description, plus the lookup
 * that lists positions by those three columns sorted by Code. Each property reads and writes
 * through the base class's named value store and raises a change notification holding the old and
 * new values.
 */
using ObmeLor.Core;
using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Selnoto.Classes
{
    public class EmployeePositionLink : EntityLink<EmployeePosition>
    {

        [LookupEditor(typeof(EmployeePosition))]
        public override Guid ID
        {
            get
            {
                return GetValue<Guid>("ID");
            }
            set
            {
                // Assigning the current ID again returns early, so a write that changes nothing
                // raises no change notification.
                if (ID == value){
                    return; 
                }
                var before = ID;
                SetValue("ID",value);
                // The new value is read back through the getter rather than taken from value, so
                // listeners see whatever the store now holds.
                OnPropertyChanged("ID",before,ID);
            }
        }
        [CodeEditor(Visible = Visible.Show, Editable = Editable.Editable)]
        public string Code
        {
            get { return GetValue<string>("Code"); }
            set
            {
                if (String.Equals(Code, value)){
                    return;
                }
                var before = Code;
                SetValue("Code", value);
                OnPropertyChanged("Code", before, Code);
            }
        }

        [TextBoxEditor(Visible = Visible.Show, Editable = Editable.Editable)]
        public string Description
        {
            get { return GetValue<string>("Description"); }
            set
            {
                if (String.Equals(Description, value)){
                    return;
                }
                var before = Description;
                SetValue("Description", value);
                OnPropertyChanged("Description", before, Description);
            }
        }


    }

    public class EmployeePositionLookups : EntityLookup<EmployeePosition>
    {

        public override Columns<EmployeePosition> DefineColumns()
        {
            // Starts from an empty column set and adds ID, Code and Description in that order.
            return Columns.None<EmployeePosition>().Add(x => x.ID, x => x.Code, x => x.Description);
        }

        public override Filter<EmployeePosition> DefineFilter()
        {
            return null;
        }

        public override SortOrder<EmployeePosition> DefineSortOrder()
        {
            return new SortOrder<EmployeePosition>(x=>x.Code);
        }

    }
}
