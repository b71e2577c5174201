/*
 * Defines a tax code record, a link type that lets other records refer to one tax code, and the
 * lookup used to list tax codes. TaxCode and TaxCodeLink both keep each value in a private field
 * and pass that field by ref to the base GetValue and SetValue members, which read and write it.
 * Both implement ITaxCode with the same Code, Description, Rate and PostedReference properties,
 * and both print the same text. The lookup lists ID, Code, Description and Rate sorted by Code,
 * and builds a row's display text from its Description and Rate.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

using ObmeLor.Core;
using ObmeLor.Integration;

namespace Selnoto.Classes
{
    [UserTracking(typeof(Invoice))]
    public class TaxCode : Entity, IPersistent, IRemotable, ILicense<CoreLicense>, IExportable, IImportable, IMergeable,
        IPostableFragment<Customer>, IPostableFragment<Invoice>, IPostableFragment<Bill>, IPostableFragment<PurchaseOrder>, ITaxCode
    {
        private String fCode;
        private String fDescription;
        private Double fRate;
        private Boolean fDefault;
        private String fPostedReference;

        [EditorSequence(1)]
        [UniqueCodeEditor]
        public String Code
        {
            get => GetValue(ref fCode);
            set => SetValue(ref fCode, value);
        }

        [EditorSequence(2)]
        [TextBoxEditor(Visible = Visible.None)]
        public String Description
        {
            get => GetValue(ref fDescription);
            set => SetValue(ref fDescription, value);
        }

        [EditorSequence(3)]
        [DoubleEditor(Visible = Visible.None)]
        public Double Rate
        {
            get => GetValue(ref fRate);
            set => SetValue(ref fRate, value);
        }

        [EditorSequence(4)]
        [CheckBoxEditor(Visible = Visible.None)]
        public Boolean Default
        {
            get => GetValue(ref fDefault);
            set => SetValue(ref fDefault, value);
        }

        [NullEditor]
        public String PostedReference { get => GetValue(ref fPostedReference); set => SetValue(ref fPostedReference, value); }

        public override string ToString()
        {
            // Rate is printed with two decimals and a percent sign, with no scaling, so Code "S",
            // Description "Standard" and Rate 10 give "S: Standard (10.00%)".
            return $"{Code}: {Description} ({Rate:F2}%)";
        }
    }

    /// <summary>
    /// Exposes the same ITaxCode members as TaxCode but has no Default property, and adds an
    /// overridden ID that holds the Guid of the referenced tax code.
    /// </summary>
    public class TaxCodeLink : EntityLink<TaxCode>, ITaxCode
    {
        private Guid fID;
        private String fCode;
        private String fDescription;
        private Double fRate;
        private String fPostedReference;

        [CodePopupEditor(typeof(TaxCode))]
        [RequiredColumn]
        public override Guid ID { get => GetValue(ref fID); set => SetValue(ref fID, value); }

        [CodeEditor(Visible = Visible.None, Editable = Editable.Auto)]
        public String Code {
            get => GetValue(ref fCode);
            set => SetValue(ref fCode, value);
        }

        [TextBoxEditor(Visible = Visible.Browse, Editable = Editable.Auto)]
        public String Description
        {
            get => GetValue(ref fDescription);
            set => SetValue(ref fDescription, value);

        }


        [DoubleEditor(Visible = Visible.Browse, Editable = Editable.Auto)]
        [RequiredColumn]
        public Double Rate
        {
            get => GetValue(ref fRate);
            set => SetValue(ref fRate, value);
        }

        [NullEditor]
        public String PostedReference { get => GetValue(ref fPostedReference); set => SetValue(ref fPostedReference, value); }
        public override string ToString()
        {
            // Gives the same text as TaxCode.ToString, so a link and its tax code print the same
            // way.
            return $"{Code}: {Description} ({Rate:F2}%)";
        }
    }

    public class TaxCodeLookups : EntityLookup<TaxCode>
    {
        public override Columns<TaxCode> DefineColumns()
        {
            // FormatLookup reads the keys "Description" and "Rate", which match two of the columns
            // listed here.
            return Columns.None<TaxCode>()
                .Add(x => x.ID)
                .Add(x => x.Code)
                .Add(x => x.Description)
                .Add(x => x.Rate);
        }

        public override Filter<TaxCode> DefineFilter()
        {
            return null;
        }

        public override SortOrder<TaxCode> DefineSortOrder()
        {
            // Rows are ordered by Code, from lowest to highest.
            return new SortOrder<TaxCode>(x => x.Code, SortDirection.Ascending);
        }

        public override string FormatLookup(Dictionary<string, object> values, IEnumerable<string> exclude)
        {
            // Indexing a missing key throws KeyNotFoundException. The F2 format applies only when
            // the boxed Rate value is formattable, so a Rate of 12.5 shows as "(12.50%)". Code is
            // left out of this text.
            return $"{values["Description"]} ({values["Rate"]:F2}%)";
        }
    }

}
