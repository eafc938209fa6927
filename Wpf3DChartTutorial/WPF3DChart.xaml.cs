/*
 * Draws a WPF 3D bar chart from three comma-separated number lists held in dependency properties,
 * and turns it with mouse drags. Update parses the lists and uses as many points as the shortest
 * list has. It scales each axis so that its largest absolute value is 1. It builds one box per bar
 * plus an X and a Y axis box into a new Model3DGroup that replaces chartModel's content. The turn
 * lives in two rotations set once as chartModel's transform, so drags change only their angles and
 * the turn survives redraws. Update runs on Loaded, and changes to other properties show only when
 * it is called again; HideChart is the exception, since its callback takes effect at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Wpf3DChartTutorial
{
    /// <summary>
    /// A 3D bar chart: a bar for each (x, y, z) point, standing at (x, y) and reaching up to z,
    /// with the X and Y axes and a title. Dragging it with the left mouse button turns it.
    /// </summary>
    public partial class WPF3DChart : UserControl
    {
        /// <summary>
        /// With the default lists, the first bar stands at (1, 5) and reaches 2; after scaling by
        /// the largest values 5, 5 and 5 it stands at (0.2, 1) and reaches 0.4.
        /// </summary>
        public static readonly DependencyProperty XValuesInputProperty = DependencyProperty.Register(
            "XValuesInput", typeof(string), typeof(WPF3DChart), new PropertyMetadata("1,2,3,4,5"));

        public static readonly DependencyProperty YValuesInputProperty = DependencyProperty.Register(
            "YValuesInput", typeof(string), typeof(WPF3DChart), new PropertyMetadata("5,1,4,2,3"));

        public static readonly DependencyProperty ZValuesInputProperty = DependencyProperty.Register(
            "ZValuesInput", typeof(string), typeof(WPF3DChart), new PropertyMetadata("2,4,3,5,1"));

        public static readonly DependencyProperty ChartTitleProperty = DependencyProperty.Register(
            "ChartTitle", typeof(string), typeof(WPF3DChart), new PropertyMetadata("Sample 3D chart"));

        /// <summary>
        /// These colour names are read by ColorConverter; a name it can't read falls back to the
        /// property's default.
        /// </summary>
        public static readonly DependencyProperty ZValuesColorProperty = DependencyProperty.Register(
            "ZValuesColor", typeof(string), typeof(WPF3DChart), new PropertyMetadata("SteelBlue"));

        public static readonly DependencyProperty XAxisColorProperty = DependencyProperty.Register(
            "XAxisColor", typeof(string), typeof(WPF3DChart), new PropertyMetadata("Red"));

        public static readonly DependencyProperty YAxisColorProperty = DependencyProperty.Register(
            "YAxisColor", typeof(string), typeof(WPF3DChart), new PropertyMetadata("Green"));

        // Degrees the chart turns per ten pixels of a drag
        public static readonly DependencyProperty MouseSensProperty = DependencyProperty.Register(
            "MouseSens", typeof(double), typeof(WPF3DChart), new PropertyMetadata(10.0));

        public static readonly DependencyProperty HideChartProperty = DependencyProperty.Register(
            "HideChart", typeof(bool), typeof(WPF3DChart), new PropertyMetadata(false, OnHideChartChanged));

        // Half the width of a bar, and of an axis
        private const double BarHalfWidth = 0.05;
        private const double AxisHalfWidth = 0.01;

        // The turns that a drag sets: about the upright Z axis, and about the X axis
        private AxisAngleRotation3D turnAboutZ = new AxisAngleRotation3D(new Vector3D(0, 0, 1), 0);
        /// <summary>
        /// Angles are in degrees and add up over successive drags.
        /// </summary>
        private AxisAngleRotation3D turnAboutX = new AxisAngleRotation3D(new Vector3D(1, 0, 0), 0);
        /// <summary>
        /// Where the last drag step ended, so each move turns the chart by the distance moved since
        /// then.
        /// </summary>
        private Point lastMousePosition;

        public WPF3DChart()
        {
            InitializeComponent();
            // The X turn is applied after the Z turn and about the fixed X axis, so an up-down
            // drag tilts the chart the same way whatever its spin.
            Transform3DGroup turns = new Transform3DGroup();
            turns.Children.Add(new RotateTransform3D(turnAboutZ));
            turns.Children.Add(new RotateTransform3D(turnAboutX));
            chartModel.Transform = turns;
            Loaded += delegate { Update(); };
        }

        public string XValuesInput
        {
            get { return (string)GetValue(XValuesInputProperty); }
            set { SetValue(XValuesInputProperty, value); }
        }

        public string YValuesInput
        {
            get { return (string)GetValue(YValuesInputProperty); }
            set { SetValue(YValuesInputProperty, value); }
        }

        public string ZValuesInput
        {
            get { return (string)GetValue(ZValuesInputProperty); }
            set { SetValue(ZValuesInputProperty, value); }
        }

        public string ChartTitle
        {
            get { return (string)GetValue(ChartTitleProperty); }
            set { SetValue(ChartTitleProperty, value); }
        }

        public string ZValuesColor
        {
            get { return (string)GetValue(ZValuesColorProperty); }
            set { SetValue(ZValuesColorProperty, value); }
        }

        public string XAxisColor
        {
            get { return (string)GetValue(XAxisColorProperty); }
            set { SetValue(XAxisColorProperty, value); }
        }

        public string YAxisColor
        {
            get { return (string)GetValue(YAxisColorProperty); }
            set { SetValue(YAxisColorProperty, value); }
        }

        public double MouseSens
        {
            get { return (double)GetValue(MouseSensProperty); }
            set { SetValue(MouseSensProperty, value); }
        }

        public bool HideChart
        {
            get { return (bool)GetValue(HideChartProperty); }
            set { SetValue(HideChartProperty, value); }
        }

        /// <summary>
        /// Hidden rather than Collapsed, so the grid keeps its space in the layout.
        /// </summary>
        private static void OnHideChartChanged(DependencyObject chart, DependencyPropertyChangedEventArgs e)
        {
            ((WPF3DChart)chart).chartGrid.Visibility = (bool)e.NewValue ? Visibility.Hidden : Visibility.Visible;
        }

        /// <summary>
        /// Draws the chart anew from the values, title and colours
        /// </summary>
        public void Update()
        {
            // Dropped entries shift later values only within their own list: an X list of "1,a,3"
            // gives 1 and 3 as the first two points.
            double[] xValues = ReadValues(XValuesInput);
            double[] yValues = ReadValues(YValuesInput);
            double[] zValues = ReadValues(ZValuesInput);
            // Extra values in longer lists are ignored: lists of 5, 4 and 6 values give 4 bars.
            int points = Math.Min(xValues.Length, Math.Min(yValues.Length, zValues.Length));

            // Scale each axis so that its largest value stands at 1
            double xScale = ScaleToFit(xValues, points);
            double yScale = ScaleToFit(yValues, points);
            double zScale = ScaleToFit(zValues, points);

            // A new group on each call, so a redraw replaces the bars instead of adding to them.
            Model3DGroup chart = new Model3DGroup();
            Color barColor = ReadColor(ZValuesColorProperty);
            for (int i = 0; i < points; i++)
            {
                double x = xValues[i] * xScale;
                double y = yValues[i] * yScale;
                double z = zValues[i] * zScale;
                // A bar spans 0 to z whatever the sign of z, so z = -0.5 gives a box from -0.5 up
                // to 0.
                chart.Children.Add(Box(new Point3D(x - BarHalfWidth, y - BarHalfWidth, Math.Min(0, z)),
                                       new Point3D(x + BarHalfWidth, y + BarHalfWidth, Math.Max(0, z)), barColor));
            }
            // The axes reach 1.1 each way, a little past the largest scaled value.
            chart.Children.Add(Box(new Point3D(-1.1, -AxisHalfWidth, -AxisHalfWidth),
                                   new Point3D(1.1, AxisHalfWidth, AxisHalfWidth), ReadColor(XAxisColorProperty)));
            chart.Children.Add(Box(new Point3D(-AxisHalfWidth, -1.1, -AxisHalfWidth),
                                   new Point3D(AxisHalfWidth, 1.1, AxisHalfWidth), ReadColor(YAxisColorProperty)));
            chartModel.Content = chart;
            titleText.Text = ChartTitle;
        }

        // The numbers of a comma-separated list; an entry that is not a number is left out
        private static double[] ReadValues(string input)
        {
            List<double> values = new List<double>();
            // A null input reads as no values. NumberStyles.Float allows spaces around an entry,
            // so "1, 2" gives 1 and 2. The invariant culture makes the dot the decimal point.
            foreach (string entry in (input ?? "").Split(','))
            {
                double value;
                if (double.TryParse(entry, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    values.Add(value);
                }
            }
            return values.ToArray();
        }

        private static double ScaleToFit(double[] values, int points)
        {
            // The largest absolute value among the points in use: 2, -4 and 3 give 4, a scale of
            // 0.25, and -4 draws at -1. No points, or only zeros, give a scale of 1.
            double largest = values.Take(points).Select(Math.Abs).DefaultIfEmpty(0).Max();
            return largest == 0 ? 1 : 1 / largest;
        }

        // The colour that a colour property names, or its default's when it can't be read
        private Color ReadColor(DependencyProperty colorProperty)
        {
            object color = null;
            try
            {
                // A FormatException or a null result leaves color null, so the default name of the
                // property is used.
                color = ColorConverter.ConvertFromString((string)GetValue(colorProperty));
            }
            catch (FormatException)
            {
            }
            return (Color)(color ?? ColorConverter.ConvertFromString((string)colorProperty.DefaultMetadata.DefaultValue));
        }

        // A box between two opposite corners, in one colour
        private static GeometryModel3D Box(Point3D from, Point3D to, Color color)
        {
            MeshGeometry3D mesh = new MeshGeometry3D();
            // The index bits pick each coordinate, bit 1 for X, 2 for Y and 4 for Z: corner 0 is
            // from, corner 7 is to, and corner 5 is (to.X, from.Y, to.Z).
            for (int corner = 0; corner < 8; corner++)
            {
                mesh.Positions.Add(new Point3D((corner & 1) == 0 ? from.X : to.X,
                                               (corner & 2) == 0 ? from.Y : to.Y,
                                               (corner & 4) == 0 ? from.Z : to.Z));
            }
            // Two triangles a face, wound to face outwards
            int[] triangles = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4,
                                2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            foreach (int corner in triangles)
            {
                mesh.TriangleIndices.Add(corner);
            }
            // No BackMaterial is set, so each face shows only from the side its winding faces.
            return new GeometryModel3D(mesh, new DiffuseMaterial(new SolidColorBrush(color)));
        }

        // Dragging with the left mouse button turns the chart, faster as MouseSens grows
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            lastMousePosition = e.GetPosition(this);
            // Capture keeps the drag turning the chart after the pointer leaves the control, until
            // the button is released.
            CaptureMouse();
            base.OnMouseLeftButtonDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (IsMouseCaptured)
            {
                Point position = e.GetPosition(this);
                // Horizontal movement spins about Z and vertical movement tilts about X: with
                // MouseSens 10, a 30-pixel drag to the right adds 30 degrees.
                turnAboutZ.Angle += (position.X - lastMousePosition.X) * MouseSens / 10;
                turnAboutX.Angle += (position.Y - lastMousePosition.Y) * MouseSens / 10;
                lastMousePosition = position;
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            // Ends the drag, since OnMouseMove turns the chart only while the mouse is captured.
            ReleaseMouseCapture();
            base.OnMouseLeftButtonUp(e);
        }
    }
}
