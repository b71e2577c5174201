/*
 * Keeps two ordered lists of header controls, one for the left and one for the right, and raises
 * HeaderChanged after each change. Every mutator returns the header, so calls can be chained.
 * BeginUpdate suppresses events until EndUpdate, which always fires one event. For example,
 * BeginUpdate().Add(a).AddRight(b).EndUpdate() raises HeaderChanged once instead of twice.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace PrivaTor
{
    public class DashboardHeader
    {
        public event HeaderChangedEvent HeaderChanged;
        /// <summary>
        /// A plain flag rather than a counter, so nested Begin/End pairs are not tracked and the
        /// first EndUpdate resumes notifications.
        /// </summary>
        private bool Updating;
        public DashboardHeader BeginUpdate()
        {
            Updating = true;
            return this;
        }
        public DashboardHeader EndUpdate()
        {
            Updating = false;
            Update();
            return this;
        }
        private void Update()
        {
            if (!Updating)
            {
                HeaderChanged?.Invoke(this);
            }
        }
        public DashboardHeader Clear()
        {
            LeftElements.Clear();
            RightElements.Clear();
            Update();
            return this;
        }

        private readonly List<FrameworkElement> LeftElements = new List<FrameworkElement>();
        private readonly List<FrameworkElement> RightElements = new List<FrameworkElement>();

        public DashboardHeader Add(FrameworkElement element)
        {
            this.LeftElements.Add(element);
            Update();
            return this;
        }
        public DashboardHeader AddRight(FrameworkElement element)
        {
            RightElements.Add(element);
            Update();
            return this;
        }

        /// <summary>
        /// Returns the lists themselves rather than copies, so callers see later additions and
        /// clears.
        /// </summary>
        public IEnumerable<FrameworkElement> GetLeftElements() => LeftElements;
        public IEnumerable<FrameworkElement> GetRightElements() => RightElements;
    }
}
