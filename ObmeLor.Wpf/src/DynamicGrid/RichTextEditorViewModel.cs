using System.ComponentModel;
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid
{
    /// <summary>
    /// The toolbar state of a RichTextEditor; its XAML declares one as the resource "ViewModel".
    /// </summary>
    public class RichTextEditorViewModel : INotifyPropertyChanged
    {
        private RichTextEditorButtons _visibleButtons = RichTextEditorButtons.All;

        public RichTextEditorButtons VisibleButtons
        {
            get => _visibleButtons;
            set
            {
                _visibleButtons = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibleButtons)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
