/*
 * A cross-platform segmented control whose segments are text or images, with a tint, a selected
 * index and a change event.
 */
using System;

namespace WelbeBex.Xplat.UI
{
    public interface ISegmentedControl : IView
    {
        void SetItems(string[] items);
        void SetItems(Image[] items);
        Colour TintColor { get; set; }
        int SelectedSegment { get; set; }
        event EventHandler<SegmentedControlValueChangedEventArgs> ValueChanged;
    }
}
