/*
 * Carries one received item from the controller, passed in as a string, to event handlers. The
 * constructor stores it once and Zeichen only reads it back, so the value cannot change after the
 * object is created.
 */
using System;
using System.Linq;

namespace WPC40
{
    /// <summary>
    /// EventArgs that contains one Byte from the controller
    /// </summary>
    public class ByteReceivedEventArgs : EventArgs
    {
        private string _zeichen;
        public string Zeichen { get { return _zeichen; } }
        // construcotr --------------------------------------------------------------------
        /// <summary>
        /// constructor for ByteReceivedEventArgs-Objects
        /// </summary>
        /// <param name="zeichen">a readed byte from serial port as string</param>
        public ByteReceivedEventArgs(string zeichen)
        {
            _zeichen = zeichen;
        }
    }

    /// <summary>
    /// Handles a ByteReceived event of a BelroDex.
    /// </summary>
    /// <param name="sender">the BelroDex that received the item</param>
    /// <param name="e">the received item</param>
    public delegate void ByteReceivedEventHandler(BelroDex sender, ByteReceivedEventArgs e);
}
