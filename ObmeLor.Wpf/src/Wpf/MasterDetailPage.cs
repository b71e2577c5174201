/*
 * Base for pages in a master-detail view. It holds the hosting tab and the current master record.
 * The public Refresh(master) stores the master before calling the subclass's protected Refresh, so
 * Master is already set when the subclass runs. Subclasses raise OnUpdateDataModel through
 * UpdateDataModel. Heartbeat, Shutdown and CreateToolbarButtons do nothing unless overridden.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace ObmeLor.Wpf
{
    public abstract class MasterDetailPage<TMaster> : IMasterDetailPage<TMaster>
    {

        public DynamicTabItem Tab { get; set; }

        protected MasterDetailPage(DynamicTabItem tab)
        {
            Tab = tab;
        }


        public abstract Dictionary<string, object[]>? Selected();

        public IDataModelSource Refresh(TMaster master)
        {
            // Master has to be assigned before the abstract Refresh runs, because implementations
            // read it.
            Master = master;
            return Refresh();
        }

        protected abstract IDataModelSource Refresh();

        public abstract IDataModelSource DataModelSource();

        public virtual void CreateToolbarButtons(IPanelHost host)
        {
        }

        public event DataModelUpdateEvent? OnUpdateDataModel;

        public TMaster? Master { get; set; }

        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        protected void UpdateDataModel(string sectionName, DataModel model)
        {
            OnUpdateDataModel?.Invoke(sectionName, model);
        }


        public virtual void Heartbeat(TimeSpan time)
        {
        }

        public virtual void Shutdown(CancelEventArgs cancel)
        {
        }
    }
}
