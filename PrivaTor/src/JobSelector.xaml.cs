/*
 * Lets the user pick a saved job filter and tick jobs from the list that filter returns, then
 * reports the choice as a filter name plus job IDs. Setup loads the filter definitions. Setting
 * Selection or changing the filter combo runs LoadJobs, which queries jobs, fills the checklist,
 * restores the ticks and raises SelectionChanged. Code-driven control changes run inside an
 * EventSuppressor keyed on Suppress.This, and the handlers return early while it is set, so those
 * changes do not re-enter them. Setup must run before Selection is set, because SelectJobs
 * searches _filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using Syncfusion.Windows.Tools.Controls;

namespace PrivaTor;

public partial class JobSelector
{
    public JobSelectorSettings Settings { get; set; }
    public event JobSelectorSettingsChanged SettingsChanged;
    public event JobSelectorSelectionChanged SelectionChanged;

    private void UpdateSettings()
    {

    }

    /// <summary>
    /// Returns all job data, unless AllJobs is selected
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="transform"></param>
    /// <returns></returns>
    public T[] GetJobData<T>(Func<CoreRow, T> transform)
    {
        // Keeps the rows of the last loaded job table whose ID is ticked, and a FullGuid entry
        // lets every row through. _jobs is assigned only in LoadJobs, so a load must come first.
        var list = new List<T>();
        var seljobs = GetSelectedJobs();
        foreach (var r in _jobs.Rows.Where(
                     r => CoreUtils.Contains(seljobs, CoreUtils.FullGuid)
                          || CoreUtils.Contains(seljobs, r.Get<Job, Guid>(c => c.ID))))
        {
            list.Add(transform(r));
        }
        return list.ToArray();
    }

    public JobSelector()
    {
        Settings = new JobSelectorSettings();

        // Handlers fired while the XAML is built find the suppressor set and return early.
        using (new EventSuppressor(Suppress.This))
        {
            InitializeComponent();
        }
    }

    private CoreTable _jobs;
    private CoreFilterDefinitions _filters;
    
    private class ListEntry
    {
        public Guid Key { get; set; }
        public string Value { get; set; }
    }
    
    public void Setup()
    {
        using (new EventSuppressor(Suppress.This))
        {
            var jobConfiguration = new GlobalConfiguration<CoreFilterDefinitions>("Job");
            _filters = jobConfiguration.Load(true);
            JobFilter.ItemsSource = _filters;
        }
    }

    private string GetSelectedJobFilter()
    {
        return (JobFilter.SelectedValue as CoreFilterDefinition)?.Name ?? "";
    }

    private Guid[] GetSelectedJobs()
    {
        // Reports each ticked ID individually, even when every job is ticked, unlike
        // GetSelectedGroups in the product group selector.
        return SelectedJobs.SelectedItems.OfType<JobModel>().Select(x => x.ID).ToArray();
    }
    
    public JobSelectorData Selection
    {
        get => GetSelectionData();
        set => SelectJobs(value);
    }

    private JobSelectorData GetSelectionData()
    {
        return new JobSelectorData(
            GetSelectedJobFilter(),
            GetSelectedJobs()
        );
    }
    
    private void SelectJobs(JobSelectorData selection)
    {
        using (new EventSuppressor(Suppress.This))
        {
            // An unknown name yields null, so LoadJobs gets a null filter. Setting SelectedValue
            // raises JobFilter_Changed, which returns early under the suppressor, so jobs load
            // once.
            var filter = _filters.FirstOrDefault(x => string.Equals(x.Name, selection.Filter));
            JobFilter.SelectedValue = filter;
            LoadJobs(filter?.Filter, selection.Jobs);
        }
    }

    private void LoadJobs(string filter, Guid[] jobs)
    {
        // A blank filter is not unfiltered: it becomes a query for ID equal to Guid.Empty.
        // Otherwise the stored filter text is deserialized into a Filter<Job>.
        var flt = string.IsNullOrWhiteSpace(filter) 
            ? FilterBuilder.IsEqualTo(Filter<Job>.Where(x => x.ID), Guid.Empty) 
            : Serialization.Deserialize<Filter<Job>>(filter);
        _jobs = new Client<Job>().Query(flt, Model<JobModel, Job>.Columns, new SortOrder<Job>(x => x.JobNumber), null);
        var data = _jobs.Rows.Select(r => new JobModel(r)).ToArray();
        using (new EventSuppressor(Suppress.This))
        {
            SelectedJobs.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<JobModel>(data);

            SelectedJobs.SelectedItems.Clear();
            // A null or empty list, or one containing FullGuid, ticks every loaded job; otherwise
            // only listed IDs are ticked, so [A] against loaded A, B and C ticks only A.
            foreach (var p in data.Where(
                         x => jobs == null 
                              || jobs.Any() == false
                              || CoreUtils.Contains(jobs, CoreUtils.FullGuid) 
                              || CoreUtils.Contains(jobs, x.ID)
                         ))
            {
                SelectedJobs.SelectedItems.Add(p);
            }

            // The button offers the opposite action, reading "None" only when every item is
            // ticked; with one of three ticked it reads "All".
            SelectAll.Content = SelectedJobs.SelectedItems.Count == SelectedJobs.Items.Count ? "None" : "All";

            UpdateSettings();
            SelectionChanged?.Invoke(this, new JobSelectorSelectionChangedArgs(GetSelectionData()));
        }
    }

    private enum Suppress
    {
        This
    }

    private void JobFilter_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (EventSuppressor.IsSet(Suppress.This)) return;

        using (new EventSuppressor(Suppress.This))
        {
            // The snapshot is taken before reloading, so it pairs the newly chosen filter name
            // with the IDs ticked under the old one. Jobs still returned stay ticked, and if none
            // were ticked, all are.
            var sel = GetSelectionData();

            var filter = _filters.FirstOrDefault(x => string.Equals(x.Name, sel.Filter));
                
            LoadJobs(filter?.Filter, sel?.Jobs);
        }
    }

    private void SelectedJobs_OnItemChecked(object sender, ItemCheckedEventArgs e)
    {
        if (EventSuppressor.IsSet(Suppress.This)) return;

        using (new EventSuppressor(Suppress.This))
        {
            SelectAll.Content = SelectedJobs.SelectedItems.Count == SelectedJobs.Items.Count ? "None" : "All";

            UpdateSettings();
            SelectionChanged?.Invoke(this, new JobSelectorSelectionChangedArgs(GetSelectionData()));
        }
    }

    private void JobFilterSelector_OnClick(object sender, RoutedEventArgs e)
    {
        // Open the filter editor
        var selfilter = (JobFilter.SelectedValue as CoreFilterDefinition)?.Name ?? "";

        // The live _filters collection goes to the editor, and that same collection is saved when
        // the dialog is accepted.
        var gridFilterEditor = new DynamicGridFilterEditor(_filters, typeof(Job));
        if (gridFilterEditor.ShowDialog().GetValueOrDefault())
        {
            // Save the filters back to the server, then refresh - we reselect the current filter value after reloading it.
            new GlobalConfiguration<CoreFilterDefinitions>("Job").Save(_filters);
            using (new EventSuppressor(Suppress.This))
            {
                // Reselecting by the name captured before editing runs under suppression, so jobs
                // are not reloaded; a renamed or removed filter leaves the combo empty.
                JobFilter.SelectedValue = _filters.FirstOrDefault(x => string.Equals(x.Name, selfilter));
            }
        }
    }

    private void SelectAll_OnClick(object sender, RoutedEventArgs e)
    {
        using (new EventSuppressor(Suppress.This))
        {
            var selected = SelectedJobs.SelectedItems.OfType<JobModel>().Select(x => x.ID).ToArray();
            var data = SelectedJobs.Items.OfType<JobModel>().ToArray();

            // Compares counts only: with all ticked the list is cleared, otherwise the unticked
            // items are added, so 3 of 5 ticked adds the other 2.
            if (data.Length == selected.Length)
            {
                SelectedJobs.SelectedItems.Clear();
                SelectAll.Content = "All";
            }
            else
            {
                foreach (var p in data.Where(p => !CoreUtils.Contains(selected, p.ID)))
                {
                    SelectedJobs.SelectedItems.Add(p);
                }

                SelectAll.Content = "None";
            }

            UpdateSettings();
            SelectionChanged?.Invoke(this, new JobSelectorSelectionChangedArgs(GetSelectionData()));
        }
    }
}
