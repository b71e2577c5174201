/*
 * Adds ten setup menu entries to an IPanelHost, one public static method per entry. Each method
 * takes the host and registers a callback that opens a lookup-list editor. Seven entries are gated
 * on view rights for an entity type, one on a security token, and two are added unconditionally.
 * The methods share no state, and each callback creates its editor on every click, so entries can
 * be registered in any combination.
 */
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using ObmeLor.Wpf;
using PRS.Shared;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using ObmeLor.Scripting;
using Selnoto.Classes;
using static ObmeLor.Core.FilterBuilder;
using PrivaTor.Components.Spreadsheet;
using Lucide = PRS.Shared.Lucide;

using Path = System.IO.Path;

namespace PrivaTor
{
    /// <summary>
    /// Setup menu entries for project and job lookup lists, each opening a modal editor.
    /// </summary>
    public static class ProjectSetupActions
    {

        public static void ProjectTypes(IPanelHost host)
        {
            // The IfCanView variants add the entry only when the user may view the named entity
            // type.
            host.CreateSetupActionIfCanView<ProjectType>("Project Types", Lucide.book_open, _ =>
            {
                (new MasterList(typeof(ProjectType), null, null, false)).ShowDialog();
            });
        }

        public static void JobStageTypes(IPanelHost host)
        {
            host.CreateSetupActionIfCanView<JobStageType>("Job Stage Types", Lucide.folder_cog, action =>
            {
                // A new list is built on each click, so every opening starts from a fresh editor
                // rather than one left over from an earlier use.
                var list = new MasterList(typeof(JobStageType), null, null, false);
                // The call blocks until the editor is closed, as in every MasterList entry here.
                list.ShowDialog();
            });
        }

        public static void JobStatuses(IPanelHost host)
        {
            // Gated on view rights for the same JobStatus type that the list edits.
            host.CreateSetupActionIfCanView<JobStatus>("Job Statuses", Lucide.milestone, action =>
            {
                var list = new MasterList(typeof(JobStatus), null, null, false);
                list.ShowDialog();
            });
        }

        public static void DocumentMilestones(IPanelHost host)
        {
            // Added without a view-permission check, unlike most entries in this class.
            host.CreateSetupAction("Document MileStones", Lucide.git_branch, action =>
            {
                // Declared with an explicit MasterList type, but built and shown the same way as
                // the var declarations elsewhere.
                MasterList list = new MasterList(typeof(JobDocumentSetMileStoneType), null, null, false);
                list.ShowDialog();
            });
        }

        public static void JobScopeStatuses(IPanelHost host)
        {
            host.CreateSetupActionIfCanView<JobScope>("Job Scope Statuses", Lucide.circle_dot, action =>
            {
                var list = new MasterList(typeof(JobScopeStatus), null, null, false);
                list.ShowDialog();
            });
        }

        public static void JobRetentionTypes(IPanelHost host)
        {
            host.CreateSetupActionIfCanView<JobRetentionType>("Job Retention Types", Lucide.file_text, action =>
            {
                // Each list here gets the entity type followed by the same three trailing
                // arguments: null, null and false.
                var list = new MasterList(typeof(JobRetentionType), null, null, false);
                list.ShowDialog();
            });
        }

        public static void DrawingTemplates(IPanelHost host)
        {
            // Like Document MileStones, this entry is added with no view-permission check.
            host.CreateSetupAction("Drawing Templates", Lucide.scan_text, action =>
            {
                var templates = new MasterList(typeof(DrawingTemplate), null, null, false);
                templates.ShowDialog();
            });
        }

        public static void JobSpreadsheetTemplates(IPanelHost host)
        {
            // Gated on view rights for JobSpreadsheet, but the editor shows spreadsheet templates
            // for Job.
            host.CreateSetupActionIfCanView<JobSpreadsheet>("Spreadsheet Templates", Lucide.lock_, action =>
            {
                // Unlike the other entries, this opens the spreadsheet template grid through a
                // static generic call instead of a MasterList.
                SpreadsheetTemplateGrid.ViewSpreadsheetTemplates<Job>();
            });
        }

        public static void SetoutGroups(IPanelHost host)
        {
            // Gated on the CanConfigureFactoryFloor security token rather than on view rights for
            // SetoutGroup.
            host.CreateSetupActionIf<CanConfigureFactoryFloor>("Setout Groups", Lucide.pencil_ruler, action =>
            {
                var types = new MasterList(typeof(SetoutGroup), null, null, false);
                // Same fresh-editor, modal pattern as the other lookup lists; only the gate
                // differs.
                types.ShowDialog();
            });
        }

        public static void ManufacturingPacketSets(IPanelHost host)
        {
            host.CreateSetupActionIfCanView<ManufacturingPacketSet>("Manufacturing Packet Sets", Lucide.layers, action =>
            {
                // The gate and the list both use ManufacturingPacketSet, so view rights on that
                // type decide whether its editor is reachable.
                var types = new MasterList(typeof(ManufacturingPacketSet), null, null, false);
                types.ShowDialog();
            });
        }
    }
}
