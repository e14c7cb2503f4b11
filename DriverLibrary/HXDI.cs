using System;

namespace DriverLibrary
{
    /// <summary>
    /// A digital input. Setting Value to a different value raises SignalChanged.
    /// </summary>
    public class HXDI
    {
        private bool _value;

        public event SignalChangedEventHandler SignalChanged;

        public int CardId { get; set; }

        public float SignalIndex { get; set; }

        public string Name { get; set; }

        public bool IsInvertSign { get; set; }

        public bool Value
        {
            get { return _value; }
            set
            {
                if (_value == value)
                    return;
                _value = value;
                SignalChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private HXDIFunc? func;

        /// <summary>
        /// What the input is wired to: as set, or else the function its name is (an input named
        /// EMERGENCY is the emergency stop).
        /// </summary>
        public HXDIFunc Func
        {
            get
            {
                if (func.HasValue)
                    return func.Value;
                if (Name != null && Enum.IsDefined(typeof(HXDIFunc), Name))
                    return (HXDIFunc)Enum.Parse(typeof(HXDIFunc), Name);
                return HXDIFunc.None;
            }
            set { func = value; }
        }

        /// <summary>
        /// Name, card, index and value under the names the components use.
        /// </summary>
        public string DIName => Name;

        public int CardNo => CardId;

        public int Slot => CardId;

        public float DINo => SignalIndex;

        public float Ch => SignalIndex;

        public bool DIValue => Value;

        public bool IsOn => Value;
    }
}
