/*
 * Contract for a grid that exposes a readable and writable job scope.
 */
using System.Windows;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace PrivaTor
{
    public interface IJobScopeGrid
    {
        Selnoto.Classes.JobScope Scope { get; set; }
    }

}
