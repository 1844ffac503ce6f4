/*
 * Event data for ISegmentedControl.ValueChanged, raised when the user taps another segment.
 */
using System;

namespace WelbeBex.Xplat.UI
{
    public class SegmentedControlValueChangedEventArgs : EventArgs
    {
    }
}
