/*
 * Describes one row of an export selection list, holding display values and entity references for
 * a session measurement. Only IsSelected raises PropertyChanged, so bound views update just the
 * selection state.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace JalneLor.Export
{
    public class ExportItem : INotifyPropertyChanged
    {
        /// <summary>
        /// New items start selected.
        /// </summary>
        private bool _isSelected = true;
        
        public bool IsSelected 
        { 
            get => _isSelected;
            set 
            {
                _isSelected = value;
                OnPropertyChanged();
            }
        }

        public int SessionId { get; set; }
        public string ClientId { get; set; }
        public string ClientName { get; set; }
        public string Group { get; set; }
        public int? Age { get; set; }
        public Pohlavi? Gender { get; set; }
        public string GenderDisplay { get; set; }
        public DateTime Date { get; set; }
        
        public string MeasurementType { get; set; }
        public int MeasurementId { get; set; }
        
        // BIA specific data for display
        public float? Height { get; set; }
        public float? Weight { get; set; }
        
        public string Notes { get; set; }

        // Keep references for deep loading later
        public Session Session { get; set; }
        public Client Client { get; set; }
        public HRPMeasurement HRVMeasurement { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, which is why the IsSelected
        /// setter passes no argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
