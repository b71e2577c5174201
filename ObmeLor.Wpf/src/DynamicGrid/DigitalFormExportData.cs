/*
 * Copies a digital form, its layouts, variables and documents into plain property bags and back
 * again. Each nested type pairs a constructor that reads fields from a core object with a To...
 * method that builds a new core object from the stored fields. Every type also keeps a
 * parameterless constructor. The form constructor fills only Code, Description and AppliesTo. The
 * Layouts, Variables and Documents lists stay null until a caller assigns them, and ToForm also
 * ignores them.
 */
using System;
using System.Collections.Generic;
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid
{
    public class DigitalFormExportData
    {

        public DigitalFormExportData() { }

        public string Code { get; set; }
        public string Description { get; set; }
        public string AppliesTo { get; set; }

        public DigitalFormExportData(DigitalForm form)
        {
            Code = form.Code;
            Description = form.Description;
            AppliesTo = form.AppliesTo;
        }

        /// <summary>
        /// Builds a new DigitalForm on each call, so later changes to the result do not flow back
        /// into this object.
        /// </summary>
        public DigitalForm ToForm()
        {
            return new DigitalForm
            {
                Code = Code,
                Description = Description,
                AppliesTo = AppliesTo
            };
        }

        public class LayoutData
        {
            public string Description { get; set; }
            public DFLayoutType Type { get; set; }
            public string Layout { get; set; }

            public LayoutData() { }
            public LayoutData(DigitalFormLayout layout)
            {
                Description = layout.Description;
                Type = layout.Type;
                Layout = layout.Layout;
            }

            public DigitalFormLayout ToLayout()
            {
                return new DigitalFormLayout
                {
                    Description = Description,
                    Type = Type,
                    Layout = Layout
                };
            }

        }
        /// <summary>
        /// Each layout entry keeps the layout text as stored, and ToLayout passes that string
        /// through without parsing it.
        /// </summary>
        public List<LayoutData> Layouts { get; set; }

        public class VariableData
        {
            public string Code { get; set; }
            public string Description { get; set; }
            public string VariableType { get; set; }
            public string Parameters { get; set; }
            public bool Required { get; set; }
            public bool Secure { get; set; }
            public bool Retain { get; set; }
            public bool Hidden { get; set; }
            public long Sequence { get; set; }

            public VariableData() { }
            public VariableData(DigitalFormVariable variable)
            {
                Code = variable.Code;
                Description = variable.Description;
                VariableType = variable.VariableType;
                Parameters = variable.Parameters;
                Required = variable.Required;
                Secure = variable.Secure;
                Retain = variable.Retain;
                Hidden = variable.Hidden;
                Sequence = variable.Sequence;
            }

            /// <summary>
            /// Sequence is carried over as stored, so variables rebuilt from an export keep their
            /// original Sequence values.
            /// </summary>
            public DigitalFormVariable ToVariable()
            {
                return new DigitalFormVariable
                {
                    Code = Code,
                    Description = Description,
                    VariableType = VariableType,
                    Parameters = Parameters,
                    Required = Required,
                    Secure = Secure,
                    Retain = Retain,
                    Hidden = Hidden,
                    Sequence = Sequence
                };
            }
        }

        public List<VariableData> Variables { get; set; }

        public class DocumentData
        {
            public string FileName { get; set; }
            public byte[] Data { get; set; }
            public Guid ID { get; set; }
            public DocumentData() { }
            /// <summary>
            /// Data is a byte array, so this copy shares the source document's array instance
            /// rather than duplicating its bytes.
            /// </summary>
            public DocumentData(Document document)
            {
                FileName = document.FileName;
                Data = document.Data;
                ID = document.ID;
            }

            public Document ToDocument()
            {
                // ID is set and committed before the other fields are assigned, so FileName, Data
                // and TimeStamp are applied after that commit. TimeStamp is the time of
                // conversion, because DocumentData stores no timestamp of its own.
                var result = new Document { ID = ID };
                result.CommitChanges();
                result.FileName = FileName;
                result.Data = Data;
                result.TimeStamp = DateTime.Now;
                return result;
            }
        }

        public List<DocumentData> Documents { get; set; }

    }


}
