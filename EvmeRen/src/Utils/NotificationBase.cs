/*
 * Property-change notification for view binding. NotifyingProperty wraps one value and raises
 * PropertyChanged for "Value" only when the value changes. NotifyingPropertyWithValidation also
 * runs a validation function on each change and reports its messages through INotifyDataErrorInfo.
 * Subscribe on either class adds a handler, calls it once straight away, and returns an object
 * that removes the handler again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace EvmeRen.Utils
{
    public class NotificationBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class NotifyingProperty<T> : NotificationBase where T : IEquatable<T>
    {
        private T value;

        public T Value {
            get
            {
                return value;
            }
            set
            {
                // Setting null over null is ignored, so no event is raised.
                if (this.value == null && value == null)
                {
                    return;
                }
                if ((this.value == null && value != null)
                  || (!this.value.Equals(value)))
                {
                    this.value = value;
                    RaisePropertyChanged("Value");
                }
            }
        }
        public NotifyingProperty()
        {
        }

        public NotifyingProperty(T initialValue)
        {
            value = initialValue;
        }

        public IDisposable Subscribe(PropertyChangedEventHandler handler)
        {
            PropertyChanged += handler;
            var disposable = new AnonymousDisposable(() => PropertyChanged -= handler);
            // The immediate call passes a null sender and null arguments, so handlers must not
            // rely on either. The call lets a subscriber read the current value at once.
            handler(null, null);
            return disposable;
        }
    }

    public class NotifyingPropertyWithValidation<T> : NotificationBase, INotifyDataErrorInfo where T : IEquatable<T>
    {
        private T value;

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public T Value
        {
            get
            {
                return value;
            }
            set
            {
                if (this.value == null && value == null)
                {
                    return;
                }
                if ((this.value == null && value != null)
                  || (!this.value.Equals(value)))
                {
                    this.value = value;
                    // Validation runs before the change event, so listeners reacting to "Value"
                    // already see the updated HasErrors.
                    Validate();
                    RaisePropertyChanged("Value");
                }
            }
        }

        private bool hasErrors;
        public bool HasErrors
        {
            get
            {
                return hasErrors;
            }
            private set
            {
                // ErrorsChanged is raised only when HasErrors flips. A new set of messages while
                // errors remain raises no event.
                if (hasErrors != value)
                {
                    hasErrors = value;
                    ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs("Value"));
                }
            }
        }

        private readonly List<string> errors = new List<string>();
        private readonly Func<T, IEnumerable<string>> isValidFunc;

        /// <summary>
        /// Validation runs in the constructor, so errors for the initial or default value show
        /// before any assignment.
        /// </summary>
        public NotifyingPropertyWithValidation(Func<T, IEnumerable<string>> func)
        {
            isValidFunc = func;
            Validate();
        }

        public NotifyingPropertyWithValidation(T initialValue, Func<T, IEnumerable<string>> func)
        {
            value = initialValue;
            isValidFunc = func;
            Validate();
        }

        private void Validate()
        {
            // With no validation function, HasErrors stays false.
            if (isValidFunc == null)
            {
                return;
            }
            var result = isValidFunc(value);
            errors.Clear();
            errors.AddRange(result);
            HasErrors = errors.Any();
        }

        public System.Collections.IEnumerable GetErrors(string propertyName)
        {
            return GetErrorsG(propertyName);
        }

        /// <summary>
        /// The property name is ignored, and a copy of the messages is returned.
        /// </summary>
        public IEnumerable<string> GetErrorsG(string propertyName)
        {
            if (errors == null || !errors.Any())
            {
                return Enumerable.Empty<string>();
            }
            return errors.ToArray();
        }

        public IDisposable Subscribe(PropertyChangedEventHandler handler)
        {
            PropertyChanged += handler;
            var disposable = new AnonymousDisposable(() => PropertyChanged -= handler);
            handler(null, null);
            return disposable;
        }
    }
}
