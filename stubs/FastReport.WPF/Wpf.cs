// Stand-in for FastReport's WPF preview and designer controls (FastReport.WPF, paid and not served): plain controls that hold the report and the commands the program hooks; they show no pages.
using System.Windows.Controls;

namespace FastReport.Preview
{
    public class WpfPreviewControl : Control
    {
        public float Zoom { get; set; } = 1;
        public int PageNo { get; set; } = 1;
        public void ZoomIn() => Zoom *= 1.25f;
        public void ZoomOut() => Zoom /= 1.25f;
        public void First() => PageNo = 1;
        public void Prior() => PageNo = Math.Max(1, PageNo - 1);
        public void Next() => PageNo++;
        public void Last() { }
    }
}

namespace FastReport.Design
{
    /// <summary>A designer command: CustomAction, when set, runs in place of the designer's own action.</summary>
    public class DesignerCommand
    {
        public event EventHandler? CustomAction;
        public void Invoke() => CustomAction?.Invoke(this, EventArgs.Empty);
    }

    public class Designer
    {
        public DesignerCommand cmdSave { get; } = new();
        public DesignerCommand cmdSaveAs { get; } = new();
        public DesignerCommand cmdPreview { get; } = new();
        public bool AskSave { get; set; } = true;
        public bool Modified { get; set; }
    }

    public class WpfDesignerControl : Control
    {
        public Report Report { get; set; } = new();
        public Designer InnerDesigner { get; } = new();
    }
}
