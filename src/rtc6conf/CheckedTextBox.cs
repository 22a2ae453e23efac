using System.Windows.Controls;
using System.Windows.Media;

namespace rtc6conf
{
    /// <summary>
    /// Text box for a whole number within min..max. Invalid text is shown red; only a valid number typed by the user
    /// reaches the TextChanged handlers, text set by the program reaches none.
    /// </summary>
    class CheckedTextBox : TextBox
    {
        /// <summary>
        /// Last valid number. It starts as the constructor value even when that value lies outside
        /// min..max, because invalid text never overwrites it.
        /// </summary>
        public uint value_;
        uint min_;
        uint max_;

        public CheckedTextBox(uint value, uint min, uint max)
        {
            value_ = value;
            min_ = min;
            max_ = max;
            Text = value.ToString();
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            uint value;
            // Empty, non-numeric, negative or out-of-range text is invalid, and value_ then keeps
            // the last valid number.
            bool valid = uint.TryParse(Text, out value) && value >= min_ && value <= max_;
            if (valid)
            {
                ClearValue(BackgroundProperty);
                value_ = value;
            }
            else
            {
                Background = Brushes.LightCoral;
            }

            if (valid && IsKeyboardFocused)
                base.OnTextChanged(e);
        }
    }
}
