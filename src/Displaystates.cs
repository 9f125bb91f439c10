/*
 * Stores the main window's position, size and state, a grid column width and a status row height
 * in the user settings between sessions. The constructor reads the stored values, shrinks the size
 * to the virtual screen and then moves the window back onto it, so a changed screen layout cannot
 * leave the window off screen. Callers update the properties while the window is in use and call
 * Save, which writes the values back and persists the settings.
 */
using System.Windows;
using WPC40.Properties;

namespace WPC40
{
    class Displaystates
    {
        private double _windowTop;
        private double _windowLeft;
        private double _windowHeight;
        private double _windowWidth;
        private WindowState _windowState;
        private double _GridParaWidth;
        private GridLength _StatusHeight;

        public double WindowTop
        {
            get { return _windowTop; }
            set { _windowTop = value; }
        }

        public double WindowLeft
        {
            get { return _windowLeft; }
            set { _windowLeft = value; }
        }

        public double WindowHeight
        {
            get { return _windowHeight; }
            set { _windowHeight = value; }
        }

        public double WindowWidth
        {
            get { return _windowWidth; }
            set { _windowWidth = value; }
        }

        public WindowState WindowState
        {
            get { return _windowState; }
            set { _windowState = value; }
        }

        public double GridParaWidth
        {
            get { return _GridParaWidth; }
            set { _GridParaWidth = value; }
        }

        public GridLength StatusHeight
        {
            get { return _StatusHeight;}
            set { _StatusHeight = value; }
        }

        /// <summary>
        /// The order matters: MoveIntoView works from the height and width, so SizeToFit clamps
        /// them first and the position is computed from the clamped size.
        /// </summary>
        public Displaystates()
        {
            Load();
            SizeToFit();
            MoveIntoView();
        }

        /// <summary>
        /// Only shrinks; a stored size smaller than the screen, including zero, is kept as it is.
        /// </summary>
        public void SizeToFit()
        {
            if (_windowHeight > SystemParameters.VirtualScreenHeight)
            {
                _windowHeight = SystemParameters.VirtualScreenHeight;
            }
            if (_windowWidth > SystemParameters.VirtualScreenWidth)
            {
                _windowWidth = SystemParameters.VirtualScreenWidth;
            }
        }

        /// <summary>
        /// The window is moved only when more than half of it lies past the bottom or right edge.
        /// Example: on a virtual screen 1080 high, a window 400 high at top 900 has its middle at
        /// 1100, so top becomes 680. Negative top or left values are then raised to zero.
        /// </summary>
        public void MoveIntoView()
        {
            if (_windowTop + _windowHeight / 2 > SystemParameters.VirtualScreenHeight)
            {
                _windowTop = SystemParameters.VirtualScreenHeight - _windowHeight;
            }
            if (_windowLeft + _windowWidth / 2 > SystemParameters.VirtualScreenWidth)
            {
                _windowLeft = SystemParameters.VirtualScreenWidth - _windowWidth;
            }
            if (_windowTop < 0)
            {
                _windowTop = 0;
            }
            if (_windowLeft < 0)
            {
                _windowLeft = 0;
            }
        }

        private void Load()
        {
            _windowTop = Settings.Default.WindowTop;
            _windowLeft = Settings.Default.WindowLeft;
            _windowHeight = Settings.Default.WindowHeight;
            _windowWidth = Settings.Default.WindowWidth;
            _windowState = Settings.Default.WindowState;
            _GridParaWidth = Settings.Default.GridParaWidth;
            _StatusHeight = Settings.Default.StatusHeight;
        }

        public void Save()
        {
            // Values from a minimized window are not written, so the settings keep the last normal
            // or maximized layout; otherwise the minimized state would be stored and restored on
            // the next start.
            if (_windowState != WindowState.Minimized)
            {
                Settings.Default.WindowTop = _windowTop;
                Settings.Default.WindowLeft = _windowLeft;
                Settings.Default.WindowHeight = _windowHeight;
                Settings.Default.WindowWidth = _windowWidth;
                Settings.Default.WindowState = _windowState;
                Settings.Default.GridParaWidth = _GridParaWidth;
                Settings.Default.StatusHeight = _StatusHeight;
                Settings.Default.Save();
            }
        }
    }
}
