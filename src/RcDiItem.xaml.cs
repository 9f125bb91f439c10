/*
 * Checkbox item that exposes the checkbox's label and checked state as properties and stores a bit
 * position beside them, which nothing in this control reads.
 */
using System.Windows;
using System.Windows.Controls;

namespace WPC40
{
    /// <summary>
    /// Interaction logic for RcDiItem.xaml
    /// </summary>
    public partial class RcDiItem : UserControl
    {
        private short _bitpos;

        public RcDiItem()
        {
            InitializeComponent();
        }
        public short Bitposition
        {
            get { return this._bitpos; }
            set { _bitpos = value;  }
        }
        public string CbName
        {
            get { return cb.Content.ToString();}
            set { cb.Content =value; }
        }
        public bool CbIsChecked
        {
            // Reads IsChecked.Value, so an indeterminate (null) state throws instead of returning.
            get { return cb.IsChecked.Value; }
            set { cb.IsChecked = value; }
        }
    }
}
