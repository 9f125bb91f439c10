/*
 * Stand-in for the Multimedia timer component, an outside periodic timer with a fine resolution.
 * Only the members the program calls. It raises Tick every Period milliseconds on a pool thread,
 * from Start until Stop; Resolution is kept but the pool timer's own resolution applies.
 */
using System;
using System.ComponentModel;

namespace Multimedia
{
    public enum TimerMode
    {
        Periodic
    }

    public class Timer : Component
    {
        private System.Threading.Timer _timer;

        public Timer(IContainer container)
        {
            container.Add(this);
            Period = 1;
            Mode = TimerMode.Periodic;
        }

        public event EventHandler Tick;

        public TimerMode Mode { get; set; }

        /// <summary>
        /// Milliseconds between two ticks; a change while running takes effect at once.
        /// </summary>
        public int Period
        {
            get { return _period; }
            set
            {
                _period = value;
                lock (this)
                {
                    if (_timer != null)
                    {
                        _timer.Change(value, value);
                    }
                }
            }
        }
        private int _period;

        public int Resolution { get; set; }

        public bool IsRunning
        {
            get { lock (this) { return _timer != null; } }
        }

        public void Start()
        {
            lock (this)
            {
                if (_timer == null)
                {
                    _timer = new System.Threading.Timer(OnTimer, null, _period, _period);
                }
            }
        }

        public void Stop()
        {
            lock (this)
            {
                if (_timer != null)
                {
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }

        private void OnTimer(object state)
        {
            EventHandler handler = Tick;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        protected override void Dispose(bool disposing)
        {
            Stop();
            base.Dispose(disposing);
        }
    }
}
