// Stand-ins for the upstream HelixToolkit.Wpf visuals and light setups that this program uses.
// HelixToolkit is a renderer: these visuals keep the values the editor sets and build no geometry.
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class SphereVisual3D : ModelVisual3D
    {
        public Point3D Center { get; set; }
        public double Radius { get; set; }
        public Brush? Fill { get; set; }
    }

    public class ArrowVisual3D : ModelVisual3D
    {
        public Point3D Point1 { get; set; }
        public Point3D Point2 { get; set; }
        public double Diameter { get; set; }
        public double HeadLength { get; set; }
        public Brush? Fill { get; set; }
        public int ThetaDiv { get; set; }
    }

    public class LinesVisual3D : ModelVisual3D
    {
        public Point3DCollection Points { get; set; } = new();
        public Color Color { get; set; }
        public double Thickness { get; set; }
    }

    public class BillboardTextVisual3D : ModelVisual3D
    {
        public string Text { get; set; } = string.Empty;
        public Point3D Position { get; set; }
        public Brush? Foreground { get; set; }
        public double FontSize { get; set; }
    }

    /// <summary>
    /// A visual that holds the lights that <see cref="AddLights"/> adds.
    /// </summary>
    public abstract class LightSetup : ModelVisual3D
    {
        protected LightSetup()
        {
            var lightGroup = new Model3DGroup();
            AddLights(lightGroup);
            Content = lightGroup;
        }

        protected abstract void AddLights(Model3DGroup lightGroup);
    }

    public class DefaultLights : LightSetup
    {
        protected override void AddLights(Model3DGroup lightGroup)
        {
            lightGroup.Children.Add(new AmbientLight(Color.FromRgb(64, 64, 64)));
            lightGroup.Children.Add(new DirectionalLight(Color.FromRgb(192, 192, 192), new Vector3D(-1, -1, -2)));
        }
    }
}
