/*
 * Plain holder that groups a list of regroup-window pages under one file name and a tag
 * identifier, all set through the constructor.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PRSClasses;

namespace PrivaTor.Panels.DataEntry
{
    public class DocumentGroup
    {
        public string FileName { get; set; }
        public List<DataEntryReGroupWindow.Page> Pages { get; set; }
        public Guid TagID { get; set; }

        public DocumentGroup(string fileName, List<DataEntryReGroupWindow.Page> pages, Guid tagID)
        {
            FileName = fileName;
            // The list is stored by reference, so later changes the caller makes to it show up
            // here.
            Pages = pages;
            TagID = tagID;
        }
    }
}
