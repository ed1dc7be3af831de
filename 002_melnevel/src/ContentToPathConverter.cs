/*
 * Turns the rendered size of a ContentPresenter into four connected path segments: a line and a
 * curve down the left side, a line along the bottom, and a curve rising back to the top right.
 * ConvertBack throws.
 */
using System.Windows.Media;
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows;

namespace melnevel
{
    public class ContentToPathConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {

            //generate PathSegments    
            PathSegmentCollection seg = new PathSegmentCollection(4);  //specify number of segments
            ContentPresenter cp = (ContentPresenter)value;
            // Heights and widths of 10 or less fall back to 10. For example, height 20 and width
            // 100 give x = 28 and y = 105, so the bottom line reaches (105, 28) and the last curve
            // ends at (141.4, 0).
            double x = cp.ActualHeight > 10 ? 1.4 * cp.ActualHeight : 10;
            double y = cp.ActualWidth > 10 ? 1.05 * cp.ActualWidth : 10;
            seg.Add(new LineSegment(new Point(1, 0.7 * x), true));  // first (opacue) suface
            seg.Add(new BezierSegment(new Point(1, 0.9 * x), new Point(0.1 * x, x), new Point(0.3 * x, x), true));
            seg.Add(new LineSegment(new Point(y, x), true));  // part that detaches convex edge
            seg.Add(new BezierSegment(new Point(y + 0.6 * x, x), new Point(y + x, 0), new Point(y + x *1.3, 0), true));

            return seg;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
