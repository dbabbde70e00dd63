// Stand-in for the upstream HelixToolkit.Wpf viewport (a renderer, not served by NuGet here):
// a plain Viewport3D host with the members that this program's views call.
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Media3D;

[assembly: XmlnsDefinition("http://helix-toolkit.org/wpf", "HelixToolkit.Wpf")]

namespace HelixToolkit.Wpf
{
    [ContentProperty(nameof(Children))]
    public class HelixViewport3D : Border
    {
        private readonly Viewport3D _viewport = new()
        {
            Camera = new PerspectiveCamera(new Point3D(200, 200, 200), new Vector3D(-1, -1, -1), new Vector3D(0, 0, 1), 45),
        };

        public HelixViewport3D()
        {
            Child = _viewport;
        }

        public Visual3DCollection Children => _viewport.Children;

        public ProjectionCamera Camera => (ProjectionCamera)_viewport.Camera;

        public bool ShowCoordinateSystem { get; set; }

        public bool ZoomExtentsWhenLoaded { get; set; }

        /// <summary>
        /// The stand-in's visuals build no geometry, so there are no extents to zoom to.
        /// </summary>
        public void ZoomExtents(double animationTime)
        {
        }
    }
}
