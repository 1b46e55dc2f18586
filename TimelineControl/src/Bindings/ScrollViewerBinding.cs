/*
 * Keeps a double attached property and a ScrollViewer's scroll position in step in both
 * directions, with two independent vertical copies and one horizontal copy. Setting the property
 * on a ScrollViewer whose scrollbar is not yet known hooks LayoutUpdated. On a later layout pass,
 * a depth-first visual tree search finds the template's scrollbar, a private attached property
 * caches it, and the viewer scrolls to the stored offset. From then on, property changes call
 * ScrollToVerticalOffset or ScrollToHorizontalOffset, and scrollbar ValueChanged events write the
 * new value back into the property.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TimelineControl.Bindings
{
  public static class ScrollViewerBinding
  {
    #region VerticalOffset 1

    /// <summary>
    /// The default of -1.0 makes any first set, including 0, differ from the default, so it raises
    /// the change callback; WPF skips the callback when the new value equals the old one.
    /// </summary>
    public static readonly DependencyProperty VerticalOffsetProperty1 =
      DependencyProperty.RegisterAttached(
      "VerticalOffset1",
      typeof(double),
      typeof(ScrollViewerBinding),
      new PropertyMetadata(-1.0, OnVerticalOffsetPropertyChanged1));

    /// <summary>
    /// Caches the vertical ScrollBar found for this copy; while it is null, the change callback
    /// hooks layout instead of scrolling directly.
    /// </summary>
    private static readonly DependencyProperty VerticalScrollBarProperty1 =
     DependencyProperty.RegisterAttached(
     "VerticalScrollBar1",
     typeof(ScrollBar),
     typeof(ScrollViewerBinding));

    public static double GetVerticalOffset1(DependencyObject depObj)
    {
      return (double)depObj.GetValue(VerticalOffsetProperty1);
    }

    public static void SetVerticalOffset1(DependencyObject depObj, double value)
    {
      depObj.SetValue(VerticalOffsetProperty1, value);
    }

    private static void OnVerticalOffsetPropertyChanged1(
      DependencyObject d,
      DependencyPropertyChangedEventArgs e)
    {
      var sv = d as ScrollViewer;
      if (sv != null)
      {
        // The template's scrollbar may not exist until layout has run, so the search is deferred
        // to LayoutUpdated instead of being done here.
        if (sv.GetValue(VerticalScrollBarProperty1) == null)
        {
          sv.LayoutUpdated += new EventHandler((s, ev) =>
          {
            // Rechecked because LayoutUpdated fires on every layout pass; once the bar is cached,
            // the handler does nothing further.
            if (sv.GetValue(VerticalScrollBarProperty1) == null)
              GetScrollBarsForScrollViewerVertical1(sv);
          });
        }
        else
          sv.ScrollToVerticalOffset((double)e.NewValue);
      }
    }

    private static void GetScrollBarsForScrollViewerVertical1(ScrollViewer scrollViewer)
    {
      var vScrollbar = GetScrollBar(scrollViewer, Orientation.Vertical);

      if (vScrollbar != null)
      {
        scrollViewer.SetValue(VerticalScrollBarProperty1, vScrollbar);
        // Applies the value stored while the bar was still missing, for example an offset of 120
        // set before the first layout.
        scrollViewer.ScrollToVerticalOffset(GetVerticalOffset1(scrollViewer));
        // Writing the bar's value back raises the change callback, which scrolls to that same
        // offset; the scrollbar value is then unchanged, so no further ValueChanged follows and
        // the round trip ends.
        vScrollbar.ValueChanged += new RoutedPropertyChangedEventHandler<double>(
            (s, e) => { SetVerticalOffset1(scrollViewer, e.NewValue); });
      } // Set the offset to match the offset of the attached property.
    }
    #endregion VerticalOffset 1

    #region VerticalOffset 2

    /// <summary>
    /// A second vertical pair that behaves exactly like the first but has its own offset and its
    /// own cached scrollbar, so a viewer can carry both without them sharing state.
    /// </summary>
    public static readonly DependencyProperty VerticalOffsetProperty2 =
      DependencyProperty.RegisterAttached(
      "VerticalOffset2",
      typeof(double),
      typeof(ScrollViewerBinding),
      new PropertyMetadata(-1.0, OnVerticalOffsetPropertyChanged2));

    private static readonly DependencyProperty VerticalScrollBarProperty2 =
     DependencyProperty.RegisterAttached(
     "VerticalScrollBar2",
     typeof(ScrollBar),
     typeof(ScrollViewerBinding));

    public static double GetVerticalOffset2(DependencyObject depObj)
    {
      return (double)depObj.GetValue(VerticalOffsetProperty2);
    }

    public static void SetVerticalOffset2(DependencyObject depObj, double value)
    {
      depObj.SetValue(VerticalOffsetProperty2, value);
    }

    private static void OnVerticalOffsetPropertyChanged2(
      DependencyObject d,
      DependencyPropertyChangedEventArgs e)
    {
      var sv = d as ScrollViewer;
      if (sv != null)
      {
        if (sv.GetValue(VerticalScrollBarProperty2) == null)
        {
          sv.LayoutUpdated += new EventHandler((s, ev) =>
          {
            if (sv.GetValue(VerticalScrollBarProperty2) == null)
              GetScrollBarsForScrollViewerVertical2(sv);
          });
        }
        else
          sv.ScrollToVerticalOffset((double)e.NewValue);
      }
    }

    private static void GetScrollBarsForScrollViewerVertical2(ScrollViewer scrollViewer)
    {
      var vScrollbar = GetScrollBar(scrollViewer, Orientation.Vertical);

      if (vScrollbar != null)
      {
        scrollViewer.SetValue(VerticalScrollBarProperty2, vScrollbar); 
        // As in the first pair, this pushes the offset that was set before the scrollbar was
        // found.
        scrollViewer.ScrollToVerticalOffset(GetVerticalOffset2(scrollViewer));
        vScrollbar.ValueChanged += new RoutedPropertyChangedEventHandler<double>(
            (s, e) => { SetVerticalOffset2(scrollViewer, e.NewValue); });
      } // Set the offset to match the offset of the attached property.
    }
    #endregion VerticalOffset 2

    #region HorizontalOffset

    /// <summary>
    /// The default is 0.0, unlike the vertical pairs, so setting 0 on a fresh viewer raises no
    /// change callback; no LayoutUpdated hook is added and the scrollbar is not looked up until a
    /// non-zero value is set.
    /// </summary>
    public static readonly DependencyProperty HorizontalOffsetProperty =
     DependencyProperty.RegisterAttached(
     "HorizontalOffset",
     typeof(double),
     typeof(ScrollViewerBinding),
     new PropertyMetadata(0.0, OnHorizontalOffsetPropertyChanged));

    private static readonly DependencyProperty HorizontalScrollBarProperty =
     DependencyProperty.RegisterAttached(
     "HorizontalScrollBar",
     typeof(ScrollBar),
     typeof(ScrollViewerBinding));

    public static double GetHorizontalOffset(DependencyObject depObj)
    {
      return (double)depObj.GetValue(HorizontalOffsetProperty);
    }

    public static void SetHorizontalOffset(DependencyObject depObj, double value)
    {
      depObj.SetValue(HorizontalOffsetProperty, value);
    }

    private static void OnHorizontalOffsetPropertyChanged(
      DependencyObject d,
      DependencyPropertyChangedEventArgs e)
    {
      var sv = d as ScrollViewer;
      if (sv != null)
      {
        if (sv.GetValue(HorizontalScrollBarProperty) == null)
        {
          sv.LayoutUpdated += new EventHandler((s, ev) =>
          {
            if (sv.GetValue(HorizontalScrollBarProperty) == null)
              GetScrollBarsForScrollViewerHorizontal(sv);
          });
        }
        else
          sv.ScrollToHorizontalOffset((double)e.NewValue);
      }
    }

    private static void GetScrollBarsForScrollViewerHorizontal(ScrollViewer scrollViewer)
    {
      // Uses the same search as the vertical pairs, only with Orientation.Horizontal.
      var hScrollbar = GetScrollBar(scrollViewer, Orientation.Horizontal);
      if (hScrollbar != null)
      {
        scrollViewer.SetValue(HorizontalScrollBarProperty, hScrollbar);
        scrollViewer.ScrollToHorizontalOffset(GetHorizontalOffset(scrollViewer));
        hScrollbar.ValueChanged += new RoutedPropertyChangedEventHandler<double>(
            (s, e) => { SetHorizontalOffset(scrollViewer, e.NewValue); });
      } // Set the offset to match the offset of the attached property.
    }
    #endregion HorizontalOffset

    /// <summary>
    /// Recursive function looking for the scrollbar with the
    /// specified orientation for the child of a dependency object.
    /// </summary>
    /// <param name="fe">The FrameElement to search within</param>
    /// <param name="orientation">The orientation of the scrollbar we're looking for</param>
    private static ScrollBar GetScrollBar(FrameworkElement fe,
      Orientation orientation)
    {
      // This also ends recursion into children that are not FrameworkElements, because the 'as'
      // cast below yields null for them.
      if (fe == null) { return null; }

      ScrollBar res = null;
      int cnt = System.Windows.Media.VisualTreeHelper.GetChildrenCount(fe);

      for (int i = 0; i < cnt; i++)
      {
        var depObj = 
          System.Windows.Media.VisualTreeHelper.GetChild(fe, i);
        
        res = depObj as ScrollBar;
        // A ScrollBar of the other orientation falls through and is searched into like any other
        // child, and res is then overwritten by that result.
        if (res != null && orientation == res.Orientation)
        {
          break;
        }

        // Depth-first: the whole subtree of child i is searched before child i+1, so the first
        // match in that order wins; the result is null when nothing matches.
        res = GetScrollBar(depObj as FrameworkElement, orientation);
        if (res != null)
        {
          break;
        }
      }

      return res;
    }
  }
}
