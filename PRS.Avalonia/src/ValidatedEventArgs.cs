/*
 * Declares the validation handler signature, whose sender is typed as DataAccessLayer rather than
 * object.
 */
using System.Runtime.CompilerServices;

namespace PRS.Avalonia;

public delegate void ValidatedEventHandler(DataAccessLayer sender, ValidatedEventArgs args);
