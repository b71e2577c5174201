/*
 * Filters delivery items on a map from a search string, where semicolons separate filters and
 * spaces separate words within each filter; Reset clears the text and reloads all loaded items
 * unfiltered.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRS.Avalonia.Modules
{
    public partial class DeliveryMapsViewModel : CoreViewModel
    {
        [ObservableProperty]
        private DeliveryItemsModel? _loaded;
        
        [ObservableProperty]
        private string _searchText = "";

        private MapList _mapList;
        
        public DeliveryMapsViewModel() : base()
        {
            _mapList = new MapList();
        }

        [RelayCommand]
        public void Search()
        {
            // For example "red pump;blue" becomes the word groups [red, pump] and [blue], which
            // are passed with the Loaded items to the map list.
            var filters = SearchText.Split(";");

            IEnumerable<IEnumerable<string>> words = filters.Select(filter => filter.Split(' '));
            if (words.Any())
                _mapList.LoadItems(Loaded, words);
            else
                _mapList.LoadItems(Loaded);
        }

        [RelayCommand]
        public void Reset()
        {
            SearchText = "";
            
            _mapList.LoadItems(Loaded);
        }
    }
}
