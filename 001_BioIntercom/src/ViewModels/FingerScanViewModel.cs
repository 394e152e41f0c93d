/*
 * Holds scan state: Result and Count are plain public fields with no notifications, Data is raw
 * bytes, and Progress notifies bindings on each set.
 */
using System;

namespace BioIntercom.ViewModels
{
    class FingerScanViewModel : BaseViewModel
    {
        public int Result;
        public int Count;

        private double progress;

        public double Progress {
            get => progress;
            set
            {
                progress = value;
                OnPropertyChanged("Progress");
            } 
        }

        public byte[] Data { get; set; }

    }
}
