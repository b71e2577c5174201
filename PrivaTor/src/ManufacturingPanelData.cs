/*
 * Holds what a manufacturing panel works from: jobs, ITP records, templates, factories and
 * sections, a list of order items, and the panel settings. Each array starts empty rather than
 * null, so readers can enumerate it before anything is loaded.
 */
using System;
using System.Collections.Generic;

namespace PrivaTor
{
    public class ManufacturingPanelData
    {
        public Selnoto.Classes.Job[] Jobs { get; set; } = Array.Empty<Selnoto.Classes.Job>();
        public Selnoto.Classes.JobITP[] ITPs { get; set; } = Array.Empty<Selnoto.Classes.JobITP>();
        public Selnoto.Classes.ManufacturingTemplate[] Templates { get; set; } = Array.Empty<Selnoto.Classes.ManufacturingTemplate>();
        public Selnoto.Classes.ManufacturingFactory[] Factories { get; set; } = Array.Empty<Selnoto.Classes.ManufacturingFactory>();
        public Selnoto.Classes.ManufacturingSection[] Sections { get; set; } = Array.Empty<Selnoto.Classes.ManufacturingSection>();
        /// <summary>
        /// OrderItems is readonly, so callers fill this one list instead of replacing it.
        /// </summary>
        public readonly List<Tuple<Guid, DateTime, string>> OrderItems = new List<Tuple<Guid, DateTime, string>>();
        public ManufacturingPanelProperties Properties { get; set; } = new ManufacturingPanelProperties();
    }
}
