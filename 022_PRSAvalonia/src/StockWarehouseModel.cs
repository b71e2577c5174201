namespace PRS.Avalonia;
