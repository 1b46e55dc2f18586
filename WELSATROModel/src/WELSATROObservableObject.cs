/*
 * Gives a serializable object INotifyPropertyChanged support. Subscribers are added and removed
 * through custom event accessors that swap a shared handler field with lock-free compare-and-swap
 * loops. RaisePropertyChanged reads that field once and invokes it with the given name.
 */
namespace WELSATROModel
{
	using System;
	using System.ComponentModel;
	
	[Serializable]
    public class WELSATROObservableObject : INotifyPropertyChanged
    {
        /// <summary>
        /// Excluded from serialization, so subscribers are not saved with the object and the field
        /// is null after deserialization until handlers attach again.
        /// </summary>
        [NonSerialized]
        private PropertyChangedEventHandler PropertyChangedHandler;
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler handler = this.PropertyChangedHandler;
                PropertyChangedEventHandler previous;
                do
                {
                    previous = handler;
                    PropertyChangedEventHandler combined = (PropertyChangedEventHandler)Delegate.Combine(previous, value);
                    // CompareExchange stores the combined delegate only if the field still equals
                    // previous. Otherwise it returns the newer value and the loop retries, so
                    // concurrent adds are not lost.
                    handler = System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref this.PropertyChangedHandler, combined, previous);
                }
                while (handler != previous);
            }
            remove
            {
                PropertyChangedEventHandler handler = this.PropertyChangedHandler;
                PropertyChangedEventHandler previous;
                do
                {
                    previous = handler;
                    PropertyChangedEventHandler remaining = (PropertyChangedEventHandler)Delegate.Remove(previous, value);
                    handler = System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref this.PropertyChangedHandler, remaining, previous);
                }
                while (handler != previous);
            }
        }

        public void RaisePropertyChanged(string propertyName)
        {
            // The local copy keeps a concurrent removal between the null check and the call from
            // invoking null.
            PropertyChangedEventHandler handler = this.PropertyChangedHandler;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
