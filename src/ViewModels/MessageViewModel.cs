/*
 * Bindable message text and button set for a message window. Each setter ignores unchanged values
 * and otherwise raises PropertyChanged with the property's name, so bound controls refresh only on
 * real changes.
 */
using System;
using System.ComponentModel;
using Updater.Enums;

namespace Updater.ViewModels
{
    public class MessageViewModel : INotifyPropertyChanged
    {
        private string message = string.Empty;

        private MessageWindowType type;

        public string Message
        {
            get => message;
            set
            {
                // Strings are compared by value, so assigning identical text sends no
                // notification.
                if (message == value) 
                    return;

                message = value;
                OnPropertyChanged("Message");
            }
        }

        public MessageWindowType Type
        {
            get => type;
            set
            {
                if (type == value)
                    return;

                type = value;
                OnPropertyChanged("Type");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Handlers get the property name, and it must match the bound property exactly.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
