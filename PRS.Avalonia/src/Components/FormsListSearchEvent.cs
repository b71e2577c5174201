/*
 * Declares the forms-list search handler signature, which returns a bool result.
 */
namespace PRS.Avalonia.Components;

public delegate bool FormsListSearchEvent(object sender, FormsListSearchEventArgs args);
