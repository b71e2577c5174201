/*
 * Holds the data passed around by a team selector: the chosen team IDs, an empty settings type,
 * and event arguments for settings and selection changes.
 */
namespace PrivaTor
{
    using System;
    using System.Windows;

    using ObmeLor.Clients;
    using ObmeLor.Core;
    using ObmeLor.Wpf;
    using ObmeLor.DynamicGrid;
    using ObmeLor.WPF;

    public class TeamSelectorData
    {
        public Guid[] Teams { get; set; }

        public TeamSelectorData(Guid[] teams)
        {
            Teams = teams;
        }

        /// <summary>
        /// The parameterless form starts with a single CoreUtils.FullGuid entry.
        /// </summary>
        public TeamSelectorData() : this(new Guid[] { CoreUtils.FullGuid }) { }
    }

    public class TeamSelectorSettings
    {}

    public class TeamSelectorSettingsChangedArgs : EventArgs
    {
        /// <summary>
        /// Private setters fix the payload once the event arguments are built.
        /// </summary>
        public TeamSelectorSettings Settings { get; private set; }

        public TeamSelectorSettingsChangedArgs(TeamSelectorSettings settings)
        {
            Settings = settings;
        }
    }

    public class TeamSelectorSelectionChangedArgs : EventArgs
    {
        public TeamSelectorData Selection { get; private set; }

        public TeamSelectorSelectionChangedArgs(TeamSelectorData selection)
        {
            Selection = selection;
        }
    }
}
