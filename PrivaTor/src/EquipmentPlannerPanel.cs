/*
 * Wraps EquipmentPlanner as a panel over assignments. It persists its settings per user under the
 * section name EquipmentPlannerPanel and adds five equipment setup actions to the host toolbar.
 */
using System;
using System.Collections.Generic;

using ObmeLor.Core;
using ObmeLor.Configuration;
using ObmeLor.Wpf;

using Selnoto.Classes;

namespace PrivaTor
{
    public class EquipmentPlannerPanel : EquipmentPlanner, IPanel<Assignment>
    {
        public EquipmentPlannerPanel()
        {
            SectionName = "EquipmentPlannerPanel";
            // Load and save both build a UserConfiguration from SectionName, so the two handlers
            // read and write the same section; SectionName must therefore be set before these
            // handlers are attached.
            LoadSettings += (sender) =>
            {
                var configuration = new UserConfiguration<EquipmentPlannerProperties>(SectionName);
                return configuration.Load();
            };
            SaveSettings += (sender, properties) =>
            {
                var configuration = new UserConfiguration<EquipmentPlannerProperties>(SectionName);
                configuration.Save(properties);
            };
        }

        public DataModel DataModel(Selection selection)
        {
            // The model filters on an Assignment ID equal to Guid.Empty, whatever selection is
            // passed in.
            var dataModel = new AutoDataModel<Assignment>(
                    FilterBuilder.IsEqualTo<Assignment, Guid>(x => x.ID, Guid.Empty)
            );

            return dataModel;
        }

        public string SectionName { get; }
        public void CreateToolbarButtons(IPanelHost host)
        {
            // The buttons are added in this order: tracker types, web stickers, digital keys,
            // equipment groups, then fuel types.
            EquipmentSetupActions.TrackerTypes(host);
            EquipmentSetupActions.WebStickers(host);
            EquipmentSetupActions.DigitalKeys(host);
            EquipmentSetupActions.EquipmentGroups(host);
            EquipmentSetupActions.FuelTypes(host);
        }

        public Dictionary<string, object[]> Selected()
        {
            // Nothing is reported as selected, and a new empty dictionary is returned on each
            // call.
            return new Dictionary<string, object[]>();
        }

        public event DataModelUpdateEvent OnUpdateDataModel;

        public bool IsReady { get; set; }


    }
}
