/*
 * Bindable progress percentage for the update window. The setter raises PropertyChanged on every
 * assignment, even when the value is unchanged.
 */
using System.ComponentModel;

namespace Updater.ViewModels
{
    public class UpdateViewModel : INotifyPropertyChanged
    {
        private double percentage { get; set; }

        public double Percentage
        {
            get => percentage;
            set
            {
                percentage = value;
                OnPropertyChanged("Percentage");
            }
        }

        public void SetPercentage(double percentage)
        {
            // Clamps the value to the range 0–100 before assigning it. For example, -5 becomes 0
            // and 120 becomes 100.
            if (percentage < 0) percentage = 0;
            if (percentage > 100) percentage = 100;
            Percentage = percentage;
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
