/*
 * Menu entry that shows an EndPoint's ToString text and keeps the EndPoint itself, so a click
 * handler can get it back through getEndPoint.
 */
using System;
using System.Windows.Forms;
using GUI;

namespace GUI
{
    public class EndPointMenuItem : MenuItem
    {
        private EndPoint mEndPoint;
        public EndPointMenuItem(EndPoint item, EventHandler onClick)
            : base(item.ToString(), onClick)
        {
            this.mEndPoint = item;
        }
        public EndPoint getEndPoint()
        {
            return this.mEndPoint;
        }
    }
}
