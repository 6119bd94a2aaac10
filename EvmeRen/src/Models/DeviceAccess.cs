/*
 * Wraps a Device with a selection flag for list binding. Each setter raises PropertyChanged only
 * when the value really changes, so assigning the same device or the same flag again sends no
 * notification.
 */
namespace EvmeRen.Models
{
    using EvmeRen.Utils;
    public class DeviceAccess : NotificationBase, ISelectable
    {
        private Device _fieldDevice = null;
        public Device Device
        {
            get
            {
                return this._fieldDevice;
            }
            set
            {
                if (this._fieldDevice != value)
                {
                    this._fieldDevice = value;
                    // The string must match the property name, or bound views won't refresh.
                    this.RaisePropertyChanged("Device");
                }
            }
        }

        private bool _fieldIsSelected = false;
        public bool IsSelected
        {
            get
            {
                return this._fieldIsSelected;
            }
            set
            {
                if (this._fieldIsSelected != value)
                {
                    this._fieldIsSelected = value;
                    this.RaisePropertyChanged("IsSelected");
                }
            }
        }
    }
}
