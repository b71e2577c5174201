/*
 * This is the base for grids whose rows come from Logikal rather than from database filters. Get
 * calls BeforeGet, the subclass's DoGet and then AfterGet, in that order. By default AfterGet
 * refreshes the display. If DoGet throws, the exception is logged with its stack trace and
 * AfterGet still runs.
 */
using System;

using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.DynamicGrid;
using ObmeLor.Integration.Logikal;

namespace PrivaTor
{
    public abstract class LogikalGrid<T> : DynamicItemsListGrid<T> where T : BaseObject, new()
    {
        public event LogikalResponseEvent ResponseReceived;
        protected void NotifyResponseReceived(LogikalResponse response)
        {
            if(this.ResponseReceived != null)
            {
                // The event is queued on the grid's dispatcher rather than invoked inline. The
                // second null check covers a handler removed before the queued call runs.
                this.Dispatcher.BeginInvoke(() => this.ResponseReceived?.Invoke(response));
            }
        }

        public LogikalGrid()
        {
            this.Refresh(true, false);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.Clear();
            options.FilterRows = true;
            options.HideDatabaseFilters = true;
        }

        protected virtual void BeforeGet() {}
        protected abstract void DoGet();
        protected virtual void AfterGet()
        {
            this.Refresh(false, true);
        }

        public void Get()
        {
            this.BeforeGet();

            try { this.DoGet(); }
            catch (Exception e) { Logger.Send(LogType.Error, "", "Error retrieving data from Logikal: " + e.Message + "\n" + e.StackTrace);}

            this.AfterGet();
        }

    }
}
