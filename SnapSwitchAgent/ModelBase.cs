using System;
using System.ComponentModel;
using System.Diagnostics;

namespace SnapSwitch
{
    public abstract class ModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaisePropertyChanged(string propertyName)
        {
            // Copying the event to a local first means a handler removed on another thread between
            // the null check and the call cannot cause a null dereference.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                RaisePropertyChanged(handler, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Overridable so that a subclass can change how handlers are invoked, for example by
        /// marshalling to another thread.
        /// </summary>
        protected virtual void RaisePropertyChanged(PropertyChangedEventHandler handler, PropertyChangedEventArgs e)
        {
            handler(this, e);
        }

        /// <summary>
        /// Verifies that the given property name is the name of an actual property.
        /// </summary>
        [Conditional("DEBUG")]
        private void VerifyPropertyName(string propertyName)
        {  
            // Verify that the property name matches a real,   
            // public, instance property on this object.  
            if (GetType().GetProperty(propertyName) == null)
            {  
                throw new ArgumentOutOfRangeException("propertyName");
            }
        }
    }
}
