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

        /// <summary>
        /// What the input is wired to.
        /// </summary>
        public HXDIFunc Func { get; set; }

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
