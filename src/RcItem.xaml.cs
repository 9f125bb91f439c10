/*
 * Named slider control. Every change of the slider value, from dragging or the mouse wheel, raises
 * ValueChanged with ValueChangedArgs carrying the value as an int and NameRc.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WPC40
{
    /// <summary>
    /// Read-only payload: the integer slider value and the name of the control that raised it.
    /// </summary>
    public class ValueChangedArgs : EventArgs
    {
        // Field

        private readonly string nName;
        private readonly int nValue = 0;

        // Constructor

        public ValueChangedArgs(int ovalue, string oname)
        {
            this.nValue = ovalue;
            this.nName = oname;
        }

        // Property

        public int Value
        {
            get { return this.nValue; }
        }

        public string Name
        {
            get { return this.nName; }
        }
    }



    /// <summary>
    /// Handles the ValueChanged event of an RcItem.
    /// </summary>
    public delegate void ValueChangedEventHandler(object sender, ValueChangedArgs e);

    public partial class RcItem : UserControl
    {
      
        private string _name;

        public RcItem()
        {
            InitializeComponent();

        }
        public string NameRc
        {
            get { return this._name; }
            set { _name = value; }
        }

       


        public event ValueChangedEventHandler ValueChanged;

        protected virtual void OnValueChanged(ValueChangedArgs e)
        {
            if (ValueChanged != null)
                ValueChanged(this, e);
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            
            // The cast truncates toward zero, so 3.9 is reported as 3.
            ValueChangedArgs args = new ValueChangedArgs((int)slider.Value,this.NameRc);
            textBoxValue.Text = args.Value.ToString();
            this.OnValueChanged(args);
            
            
        }

        private void textBoxValue_TouchEnter(object sender, TouchEventArgs e)
        {
        }

        /// <summary>
        /// One wheel notch (Delta 120) moves the slider by one SmallChange. Delta 60 moves half of
        /// it, because the multiplication happens in double before the division.
        /// </summary>
        private void Slider_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ((Slider)sender).Value += ((Slider)sender).SmallChange * e.Delta / 120;
        }

        
    }
}
