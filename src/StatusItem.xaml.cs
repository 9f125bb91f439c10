/*
 * Shows one status bit as a coloured lamp. BulbColor picks a red, green or yellow brush pair,
 * BulbInvers sets the polarity, and BulbState then fills the ellipse and shows or hides the
 * KreisOff overlay. BitIndex is only stored here for callers to read. BulbColor and BulbInvers
 * must be set before BulbState, because only the BulbState setter paints and the other two setters
 * never repaint. Until BulbColor receives 1, 2 or 3, the chosen brushes stay null and BulbState
 * assigns null to the ellipse fill.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WPC40
{
    /// <summary>
    /// LEB-Status-UserControl
    /// </summary>
    public partial class StatusItem : UserControl
    {
        /// <summary>
        /// Off brushes use alpha 30 of 255, so the same hue appears faint; On brushes are fully
        /// opaque.
        /// </summary>
        SolidColorBrush RedOff = new SolidColorBrush(Color.FromArgb(30, 255, 0, 0));
        SolidColorBrush RedOn = new SolidColorBrush(Color.FromArgb(255, 255, 0, 0));
        SolidColorBrush GreenOff = new SolidColorBrush(Color.FromArgb(30, 0, 255, 0));
        SolidColorBrush GreenOn = new SolidColorBrush(Color.FromArgb(255, 0, 255, 0));
        SolidColorBrush YellowOff = new SolidColorBrush(Color.FromArgb(30, 255, 255, 0));
        SolidColorBrush YellowOn = new SolidColorBrush(Color.FromArgb(255, 255, 255, 0));

        /// <summary>
        /// Set together by BulbColor; values other than 1, 2 or 3 leave both untouched.
        /// </summary>
        SolidColorBrush ChosenColorOff;
        SolidColorBrush ChosenColorOn;

        bool _BulbInvers = false;

        /// <summary>
        /// Konstruktor StatusItem
        /// </summary>
        public StatusItem()
        {
            InitializeComponent();
        }

        private bool _BulbState;
        private byte _BitIndex;

        /// <summary>
        /// Bit-Index der LEB Wert erhält
        /// </summary>
        public byte BitIndex
        {
            get
            {
                return _BitIndex;
            }
            set
            {
                _BitIndex = value;
            }
        }

        /// <summary>
        /// Bulb State für jede Lampe in der LEB
        /// </summary>
        public bool BulbState
        {
            get
            {
                return _BulbState;
            }
            set
            {
                // The four branches reduce to one rule: the lamp is lit (On brush, overlay hidden)
                // when value equals _BulbInvers, otherwise dimmed (Off brush, overlay shown). With
                // BulbInvers false, a false bit lights the lamp and a true bit dims it; with
                // BulbInvers true, it is the other way round.
                if (value && _BulbInvers)
                {
                    this.elipse.Fill = ChosenColorOn;
                    this.KreisOff.Visibility = System.Windows.Visibility.Hidden;

                }
                else if (value && !_BulbInvers)
                {
                    this.elipse.Fill = ChosenColorOff;
                    this.KreisOff.Visibility = System.Windows.Visibility.Visible;
                }
                else if (!value && _BulbInvers)
                {
                    this.elipse.Fill = ChosenColorOff;
                    this.KreisOff.Visibility = System.Windows.Visibility.Visible;
                }
                else if (!value && !_BulbInvers)
                {
                    this.elipse.Fill = ChosenColorOn;
                    this.KreisOff.Visibility = System.Windows.Visibility.Hidden;
                }
             
                // Stores the raw value, not the displayed state, so the getter does not reflect
                // inversion.
                _BulbState = value;
            }
        }

        /// <summary>
        /// Bulb Farbe
        /// </summary>
        public byte BulbColor
        {
            set
            {
                // Write-only, so callers can't read back the colour code.
                switch (value)
                {
                    case 1:
                        ChosenColorOff = RedOff;
                        ChosenColorOn = RedOn;
                        break;
                    case 2:
                        ChosenColorOff = GreenOff;
                        ChosenColorOn = GreenOn;
                        break;
                    case 3:
                        ChosenColorOff = YellowOff;
                        ChosenColorOn = YellowOn;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Invers Bulb --> Falls der Statustext in LEB invertiert werden muss(low aktive Bit's --> 0 )
        /// </summary>
        public bool BulbInvers
        {
           
            set
            {
                // Only stored; it takes effect on the next BulbState assignment, not on the
                // current display.
                _BulbInvers = value;
            }
        }


    }
   
}
