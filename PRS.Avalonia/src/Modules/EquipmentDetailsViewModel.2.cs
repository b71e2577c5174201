/*
 * Shows one piece of equipment with its open kanbans, documents, spec sheet and map flag,
 * refreshed whenever the module loads with keepAlive set. Load runs the base load first, then
 * queries open kanbans for Shell.ID, sorts them by modified date and fetches the spec sheet and
 * map flag from the equipment client. ViewTasks opens the equipment's kanban list, and
 * DisplayUnlockCode shows a code in a modal only for active equipment.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Core;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PRS.Avalonia.Modules
{
    public partial class EquipmentDetailsViewModel : DetailsViewModel<EquipmentShell, EquipmentModel, Selnoto.Classes.Equipment>
    {
        [ObservableProperty]
        private int _selectedTab;

        [ObservableProperty]
        private CoreObservableCollection<EquipmentKanbanShell> _openKanbans;

        [ObservableProperty]
        private EquipmentKanbanModel _kanbans;

        [ObservableProperty]
        private PRS.Avalonia.EquipmentDocumentModel _documents;
        
        [ObservableProperty]
        private bool _hasMap = false;

        [ObservableProperty]
        private PRS.Avalonia.DocumentShell _specSheet;
        
        public IRelayCommand<EquipmentKanbanShell> EditOpenTaskCommand { get; }

        public EquipmentDetailsViewModel()
        {
            _openKanbans = new CoreObservableCollection<EquipmentKanbanShell>();

            _documents = new PRS.Avalonia.EquipmentDocumentModel();

            _specSheet = new DocumentShell();

            _kanbans = new PRS.Avalonia.EquipmentKanbanModel(ClientContext.None, false);
        }

        protected override async Task Load(bool keepAlive, CancellationToken cancellationToken)
        {
            await base.Load(keepAlive, cancellationToken);

            try
            {
                if (keepAlive)
                {
                    // Cleared before querying so a failed or cancelled query leaves an empty list
                    // rather than kanbans kept from an earlier load.
                    OpenKanbans.Clear();
                    {
                        PRS.Avalonia.Query<PRS.Avalonia.EquipmentKanbanShell, PRS.Avalonia.EquipmentKanbanModel> query = new();
                        query.AddCriteria(e => e.EquipmentID, Shell.ID);
                        query.AddCriteria(K => K.Status, KanbanStatus.Open);
                        OpenKanbans.AddRange(await query.Query(cancellationToken));
                        OpenKanbans.Sort(O => O.ModifiedDate);
                    }

                    {
                        // Shares the try block with the kanban query, so if that query throws, the
                        // spec sheet and map flag keep their previous values.
                        var client = GetClient<EquipmentClient>();
                        SpecSheet = await client.GetEquipmentSpecSheet(Shell.ID, cancellationToken);
                        HasMap = await client.HasMap(Shell.Object.ID, cancellationToken);
                    }
                }
                else
                {
                    // Without keepAlive only the open kanbans are cleared; documents, spec sheet
                    // and map flag are left as they were.
                    OpenKanbans.Clear();
                }
            }
            catch (OperationCanceledException)
            {
                /* do nothing - load was cancelled */
            }
            catch (Exception e)
            {
                await FeedbackAsync("Failed to load open kanbans", e.Message);
            }
        }

        [RelayCommand]
        public void ViewTasks()
        {
            // The target list is initialised with this shell, and the title is set to the
            // description plus " Tasks", so "Lathe" gives "Lathe Tasks".
            _ = SwitchModulesAsync<EquipmentKanbansListViewModel, EquipmentKanbanModel, Kanban>(Shell,
                (name, details) => details.InitialiseAsync(name),
                name => name.Title = name.Object.Description + " Tasks");
        }

        protected override WriteableDocumentModel GetDocuments() => Documents;

        /// <summary>
        /// Recomputed on each read from the current Shell; only Active equipment gets an unlock
        /// code from the client.
        /// </summary>
        public bool CanDisplayUnlockCode => Shell.Object.Status == EquipmentStatusType.Active;

        [RelayCommand]
        public async Task DisplayUnlockCode(CancellationToken cancellationToken)
        {
            // The modal collection is disposed when the method returns, including when the client
            // call throws.
            using var modal = GetPart<AvaloniaModuleCollection>();
            if (CanDisplayUnlockCode)
            {
                var client = GetClient<EquipmentClient>();
                var unlockCode = await client.GetUnlockCode(Shell.ID, cancellationToken);
                await modal.FeedbackAsync($"{Shell.Object.Description}", $"Unlock Code: {unlockCode}", true);
            }
            else
            {
                await modal.FeedbackAsync($"{Shell.Object.Description}", "No Unlock Code Available");
            }
        }
    }
}
