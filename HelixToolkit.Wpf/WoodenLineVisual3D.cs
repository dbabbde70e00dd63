/*
 * Extrudes a cross-section along the inherited path into a tube mesh, and keeps the section and
 * path point lists that the tube builder reports. Tessellate picks a section axis that is not
 * parallel to the first path segment, then passes the path, angles, texture coordinates and
 * diameters to AddTubeNew and stores its two output lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using System.Windows;

namespace HelixToolkit.Wpf
{
    public class WoodenLineVisual3D : ExtrudedVisual3D
    {
        private List<Point3DCollection> m_Sections;
        private List<Point3DCollection> m_Paths;

        public List<Point3DCollection> Sections
        {
            get { return m_Sections; }
            set { m_Sections = value; }
        }

        public List<Point3DCollection> Paths
        {
            get { return m_Paths; }
            set { m_Paths = value; }
        }
        protected override MeshGeometry3D Tessellate()
        {
            // A path with fewer than two points has no first segment to orient the section
            // against, so no mesh is produced.
            if (this.Path == null || this.Path.Count < 2)
            {
                return null;
            }

            MeshBuilder meshBuilder = new MeshBuilder(false, true);
            var section = this.SectionXAxis;
            // A near-zero section axis falls back to the X axis.
            if (section.Length < 1e-6)
            {
                section = new Vector3D(1, 0, 0);
            }

            var xaxis = this.Path[1] - this.Path[0];
            var x = Vector3D.CrossProduct(xaxis, section);
            // A first segment parallel to the section axis gives a vanishing cross product, as in
            // segment (2,0,0) with axis (1,0,0) giving (0,0,0), so a perpendicular axis is used
            // instead.
            if (x.LengthSquared < 1e-6)
            {
                // try another xaxis
                section = Vector3DExtensions.FindAnyPerpendicular(xaxis);
            }
            List<Point3DCollection> sections, pathes;
            meshBuilder.AddTubeNew(this.Path, this.Angles, this.TextureCoordinates,this.Diameters, this.Section, section, this.IsPathClosed, this.IsSectionClosed,out sections,out pathes);
            // Both lists are replaced on every tessellation.
            this.Sections = sections;
            this.Paths = pathes;
            return meshBuilder.ToMesh(false);
        }
    }
}
