/*
 * Defines three ExtrudedVisual3D subclasses that differ only in the 2D cross-section they assign
 * to Section. HalfTubeVisual3D samples a circle, HalfRectangularTubeVisual3D uses a fixed small
 * square, and RectangularTubeVisual3D builds a rectangle from X and Y. Each type rebuilds its
 * section in OnSectionChanged, then calls OnGeometryChanged. That happens at construction and
 * whenever Diameter, ThetaDiv or the inherited Diameters property changes. X and Y have no change
 * callback, so setting them after construction leaves the section stale until one of those
 * dependency properties changes.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class HalfTubeVisual3D : ExtrudedVisual3D
    {
        /// <summary>
        /// Changing Diameter or ThetaDiv runs SectionChanged, which recomputes Section on the
        /// instance.
        /// </summary>
        public static readonly DependencyProperty DiameterProperty =
            DependencyProperty.Register("Diameter", typeof(double), typeof(HalfTubeVisual3D), new UIPropertyMetadata(1.0, SectionChanged));
        public static readonly DependencyProperty ThetaDivProperty =
            DependencyProperty.Register("ThetaDiv", typeof(int), typeof(HalfTubeVisual3D), new UIPropertyMetadata(36, SectionChanged));

        static HalfTubeVisual3D()
        {
            // Re-registering Diameters with SectionChanged makes the base class's Diameters
            // property rebuild this section too.
            DiametersProperty.OverrideMetadata(typeof(HalfTubeVisual3D), new UIPropertyMetadata(null, SectionChanged));
        }

        public HalfTubeVisual3D()
        {
            OnSectionChanged();
        }

        public double Diameter { get { return (double)GetValue(DiameterProperty); } set { SetValue(DiameterProperty, value); } }
        public int ThetaDiv { get { return (int)GetValue(ThetaDivProperty); } set { SetValue(ThetaDivProperty, value); } }

        /// <summary>
        /// The cast holds because these properties were registered with this class as owner.
        /// </summary>
        protected static void SectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((HalfTubeVisual3D)d).OnSectionChanged();
        }


        public double X { get; set; }
        public double Y { get; set; }

        protected void OnSectionChanged()
        {
            var section = new PointCollection();
            var circle = MeshBuilder.GetCircle(ThetaDiv);
            // With no Diameters, the circle is scaled by half of Diameter, so the default 1.0
            // gives 0.5 and Diameter 4 gives 2. With Diameters set, the scale stays 1.
            double scale = (Diameters == null) ? Diameter / 2 : 1;
            // Only the first ThetaDiv points of circle are copied, one section point per division.
            for (int i = 0; i < ThetaDiv; i++)
            {
                section.Add(new Point(circle[i].X * scale, circle[i].Y * scale));
            }
            Section = section;
            OnGeometryChanged();
        }
    }

    public class HalfRectangularTubeVisual3D : ExtrudedVisual3D
    {
        public static readonly DependencyProperty DiameterProperty =
            DependencyProperty.Register("Diameter", typeof(double), typeof(HalfRectangularTubeVisual3D), new UIPropertyMetadata(1.0, SectionChanged));
        public static readonly DependencyProperty ThetaDivProperty =
            DependencyProperty.Register("ThetaDiv", typeof(int), typeof(HalfRectangularTubeVisual3D), new UIPropertyMetadata(36, SectionChanged));

        static HalfRectangularTubeVisual3D()
        {
            DiametersProperty.OverrideMetadata(typeof(HalfRectangularTubeVisual3D), new UIPropertyMetadata(null, SectionChanged));
        }

        public HalfRectangularTubeVisual3D()
        {
            OnSectionChanged();
        }
        public HalfRectangularTubeVisual3D(double x, double y)
        {
            this.X = x;
            this.Y = y;
            OnSectionChanged();
        }

        public double Diameter { get { return (double)GetValue(DiameterProperty); } set { SetValue(DiameterProperty, value); } }
        public int ThetaDiv { get { return (int)GetValue(ThetaDivProperty); } set { SetValue(ThetaDivProperty, value); } }

        protected static void SectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((HalfRectangularTubeVisual3D)d).OnSectionChanged();
        }


        public double X { get; set; }
        public double Y { get; set; }

        protected void OnSectionChanged()
        {
    
            // Corners of a square of side 0.2 centred on the origin, listed in order around it; no
            // property feeds these values.
            Section = new PointCollection() { new Point(-0.1, -0.1), new Point(0.1, -0.1), new Point(0.1, 0.1), new Point(-0.1, 0.1) };
            OnGeometryChanged();
        }
    }

    public class RectangularTubeVisual3D : ExtrudedVisual3D
    {
        public static readonly DependencyProperty DiameterProperty =
            DependencyProperty.Register("Diameter", typeof(double), typeof(RectangularTubeVisual3D), new UIPropertyMetadata(1.0, SectionChanged));
        public static readonly DependencyProperty ThetaDivProperty =
            DependencyProperty.Register("ThetaDiv", typeof(int), typeof(RectangularTubeVisual3D), new UIPropertyMetadata(36, SectionChanged));

        static RectangularTubeVisual3D()
        {
            DiametersProperty.OverrideMetadata(typeof(RectangularTubeVisual3D), new UIPropertyMetadata(null, SectionChanged));
        }

        public RectangularTubeVisual3D()
        {
            OnSectionChanged();
        }
        /// <summary>
        /// X and Y are assigned before OnSectionChanged so that the first section uses them. The
        /// parameterless constructor leaves both at 0, which collapses all four corners onto the
        /// origin.
        /// </summary>
        public RectangularTubeVisual3D(double x, double y)
        {
            this.X = x;
            this.Y = y;
            OnSectionChanged();
        }

        public double Diameter { get { return (double)GetValue(DiameterProperty); } set { SetValue(DiameterProperty, value); } }
        public int ThetaDiv { get { return (int)GetValue(ThetaDivProperty); } set { SetValue(ThetaDivProperty, value); } }

        protected static void SectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((RectangularTubeVisual3D)d).OnSectionChanged();
        }


        public double X { get; set; }
        public double Y { get; set; }

        protected void OnSectionChanged()
        {
            // Half of Y sets the first coordinate and half of X the second, so X=4 and Y=2 give
            // corners (-1,-2), (1,-2), (1,2) and (-1,2).
            Section = new PointCollection() { new Point((-1.0 * (Y/2.0)), (-1.0 * (X / 2.0))), new Point((Y / 2.0), (-1.0 * (X / 2.0))), new Point((Y / 2.0), (X / 2.0)), new Point((-1.0 * (Y / 2.0)), (X / 2.0)) };
            OnGeometryChanged();
        }
    }
}
