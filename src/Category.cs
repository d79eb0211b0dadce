/*
 * Groups boards under a named category for data binding. Boards starts empty, and IsExpanded
 * raises a change notification only when its value really changes, so setting the same value again
 * stays silent.
 */
using System;

using System.Collections.ObjectModel;
using BelmeTia.ViewModels;

namespace BelmeTia
{
    public class Category : ViewModelBase
    {
        public Category(String name)
		{
            this.Name = name;
            Boards = new ObservableCollection<Board>();
        }

        public ObservableCollection<Board> Boards { get; set; }
        public String Name { get; private set; }

        private bool _isExpanded;
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (_isExpanded == value) return;

                _isExpanded = value;
                
                OnPropertyChanged("IsExpanded");
            }
        }
    }
}
