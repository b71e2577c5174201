using ObmeLor.Core;
using ObmeLor.Wpf;

namespace PrivaTor
{
    /// <summary>
    /// Asks whether a report or module runs on the selected records or on all of them; closing the
    /// window chooses neither.
    /// </summary>
    public static class RecordSelectionDialog
    {
        public static Selection Execute()
        {
            var selection = Selection.None;
            var window = new MessageWindow
            {
                Title = "Select Records",
                Message = "Which records do you want to use?",
                Buttons =
                {
                    new MessageWindowButton("Selected Records", (_, args) =>
                    {
                        selection = Selection.Selected;
                        args.Close = true;
                    }, MessageWindowButtonPosition.Right),
                    new MessageWindowButton("All Records", (_, args) =>
                    {
                        selection = Selection.All;
                        args.Close = true;
                    }, MessageWindowButtonPosition.Right)
                }
            };
            window.ShowDialog();
            return selection;
        }
    }
}
