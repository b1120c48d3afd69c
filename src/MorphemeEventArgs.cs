/*
 * Defines event argument types that carry a track and event name, or a broadcast message ID.
 */
namespace Ixtarex.Engine
{
    using System;

    public class MorphemeEventArgs : System.EventArgs
    {
        public string TrackName { get; set; }
        public string EventName { get; set; }
    }

    public class MorphemeMessageBroadcastedEventArgs : System.EventArgs
    {
        public int MessageID { get; set; }
    }
}
