/*
 * Holds the file mask for document editors. The clone helper creates the runtime type through its
 * parameterless constructor and copies the mask.
 */
using System;

namespace ObmeLor.Core
{
    public abstract class BaseDocumentEditor : BaseEditor
    {
        public string FileMask { get; private set; }

        public BaseDocumentEditor(string filemask)
        {
            FileMask = filemask;
        }

        protected BaseDocumentEditor? CloneBaseDocumentEditor()
        {
            var editor = Activator.CreateInstance(GetType()) as BaseDocumentEditor;
            editor!.FileMask = FileMask;
            return editor;
        }
    }
}
