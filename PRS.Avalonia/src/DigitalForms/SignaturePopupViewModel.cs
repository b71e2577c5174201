using System;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;

namespace PRS.Avalonia.DigitalForms
{
    /// <summary>
    /// ViewModel for signature popup that supports reopening with existing signature
    /// </summary>
    internal partial class SignaturePopupViewModel : BasePopupViewModel<byte[]>
    {
        /// <summary>
        /// Set by the view when it is bound. If no view has been bound, Confirm closes with null.
        /// </summary>
        public Func<byte[]>? GetImage { get; set; }
        public byte[]? ExistingSignature { get; set; }

        [RelayCommand]
        private void Confirm()
        {
            Close(GetImage?.Invoke());
        }

        [RelayCommand]
        private void Cancel()
        {
            // Closing with null marks the popup as cancelled rather than returning an empty
            // signature.
            Close(null);
        }
    }
}
