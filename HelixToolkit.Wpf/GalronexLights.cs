/*
 * Supplies a light setup whose AddLights override adds one grey ambient light, RGB 160 on each
 * channel.
 */
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class GalronexLights : LightSetup
    {
        protected override void AddLights(Model3DGroup lightGroup)
        {
            lightGroup.Children.Add(new AmbientLight(Color.FromRgb(160, 160, 160)));
        }
    }
}
