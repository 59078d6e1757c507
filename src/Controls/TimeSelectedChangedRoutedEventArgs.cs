/*
 * Carries the previous and new time values of a time-selection change through a routed WPF event.
 */
using System;
using System.Windows;

namespace RALRITEC.Controls
{
    public class TimeSelectedChangedRoutedEventArgs : RoutedEventArgs
    {
        public TimeSpan NewTime { get; set; }
        public TimeSpan OldTime { get; set; }

        public TimeSelectedChangedRoutedEventArgs(RoutedEvent routedEvent)
            : base(routedEvent)
        {
        }
    }
}
