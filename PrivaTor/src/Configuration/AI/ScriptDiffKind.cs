/*
 * Defines the three states a script diff entry can have: unchanged, added or removed.
 */
using System.Net.Http;
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Wpf;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PrivaTor.Configuration.AI
{
    /// <summary>
    /// Unchanged is value 0, so it is the default.
    /// </summary>
    public enum ScriptDiffKind
    {
        Unchanged,
        Added,
        Removed
    }

    

}
