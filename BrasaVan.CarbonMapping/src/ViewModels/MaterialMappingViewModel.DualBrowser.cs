using System.ComponentModel;

namespace BrasaVan.CarbonMapping.ViewModels
{
    public partial class MaterialMappingViewModel : INotifyPropertyChanged
    {
        private int _pendingChangeCount;

        /// <summary>Mapping changes queued for upload since the last flush; the host counts them.</summary>
        public int PendingChangeCount
        {
            get => _pendingChangeCount;
            set { _pendingChangeCount = value; OnPropertyChanged(nameof(PendingChangeCount)); }
        }

        /// <summary>Closes the dual-source browser and lets go of its view model.</summary>
        private void CloseDualBrowser()
        {
            IsBrowserOpen = false;
            DualBrowser = null;
        }

        /// <summary>What the dual browser's Apply hands to <see cref="bv.ApplyBrowserSelection"/>:
        /// this view model and the row the browser was opened for, the browser with its picks,
        /// and the carbon database it searched.</summary>
        private sealed partial class bv
        {
            internal (MaterialMappingViewModel za, IMappingRow row) zd;
            internal DualSourceBrowserViewModel dvm;
            internal string activeDbName;
        }
    }
}
