/*
 * Builds a mesh from an ordered list of point sections by stitching each adjacent pair of sections
 * together in order.
 */
using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class CTopLineVisual3D : ExtrudedVisual3D
    {
        private List<List<Point3D>> m_SectionsList;

        public List<List<Point3D>> SectionsList
        {
            get { return m_SectionsList; }
            set { m_SectionsList = value; }
        }

        protected override MeshGeometry3D Tessellate()
        {
            MeshBuilder meshBuilder = new MeshBuilder(false, true);
            if (SectionsList != null)
            {
                // The loop stops one short so each pass joins section i to section i+1; four
                // sections give three joins, and null or fewer than two sections give none, so an
                // empty mesh is returned.
                for(int i=0;i<SectionsList.Count-1;i++)
                {
                    meshBuilder.AddSectionPoint3DForTopline(SectionsList[i], SectionsList[i + 1]);
                }
            }
            return meshBuilder.ToMesh(false);
        }
    }
}
