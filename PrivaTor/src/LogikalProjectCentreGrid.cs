/*
 * Displays every Logikal project centre as a tree rather than a flat list. DoGet requests all
 * centres without any filter and replaces the items on success. The tree component places each row
 * under its parent by matching ParentID to ID.
 */
using System;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Integration.Logikal;
using System.Linq;
using ObmeLor.Clients;

namespace PrivaTor
{
    public class LogikalProjectCentreGrid : LogikalGrid<PrivaTor.Integrations.Logikal.LogikalProjectCentre>
    {
        protected override void Init()
        {
            base.Init();
            this.HiddenColumns.Add(x => x.ID);
        }

        protected override void DoGet()
        {
            LogikalClient.Instance.GetProjectCentres()
                .Always(this.NotifyResponseReceived)
                .Success<LogikalProjectCentresResponse<PrivaTor.Integrations.Logikal.LogikalProjectCentre, PrivaTor.Integrations.Logikal.LogikalProject>>(c =>
            {
                this.Items = c.ProjectCentres.ToList();
            });
        }

        private DynamicGridTreeUIComponent<PrivaTor.Integrations.Logikal.LogikalProjectCentre, Guid> _uiComponent;
        /// <summary>
        /// The component is built on first access and cached, so CreateUIComponent hands back the
        /// same instance every time. It is tied to this grid as its parent and limits rows to a
        /// height of 30.
        /// </summary>
        private DynamicGridTreeUIComponent<PrivaTor.Integrations.Logikal.LogikalProjectCentre, Guid> UIComponent => _uiComponent ??= new(x => x.ID, x => x.ParentID, Guid.Empty)
        {
            Parent = this,
            MaxRowHeight = 30
        };

        protected override IDynamicGridUIComponent<PrivaTor.Integrations.Logikal.LogikalProjectCentre> CreateUIComponent()
        {
            return this.UIComponent;
        }
    }
}
