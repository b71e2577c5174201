using Avalonia.Media;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    /// <summary>
    /// Selected is held only in this object and never written back.
    /// </summary>
    public partial class ProductGroupShell
    {
        private bool _selected;

        /// <summary>
        /// SetProperty raises change notification only when the value actually differs.
        /// </summary>
        public bool Selected
        {
            get => _selected;
            set => SetProperty(ref _selected, value);
        }
    }
}
