/*
 * Reads a text mesh format line by line, taking triangle indices, positions and normals from lines
 * that start with Face, Positions and Normals tags, and builds one mesh for each Normals line.
 * Read keeps the latest index and position text in locals that outlive each line, so a Face line
 * and a Positions line must come before the Normals line that closes each mesh. ReadGeometry3D
 * turns the three space-separated strings into a MeshGeometry3D. Each mesh becomes a child
 * ModelVisual3D, and the tree is flattened into the returned Model3DGroup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class TDXMLReader : ModelReader
    {
        public TDXMLReader()
            : base(null)
        {
        }

        public override Model3DGroup Read(Stream s)
        {
            ModelVisual3D mv3d = new ModelVisual3D();
            StreamReader sr = new StreamReader(s);

            // These locals persist across loop passes, so a later mesh reuses earlier Face or
            // Positions text if its own lines are missing.
            string triangles = "";
            string normals = "";
            string positions = "";

            // Any parse failure propagates to the caller, so no partial model is returned.
            while (true)
            {
                string ligne = sr.ReadLine();
                if (ligne == null) break;

                // Each tag must start its line exactly and sit on one line, with the closing token
                // preceded by a single space; tags spread over several lines are ignored.
                if (ligne.StartsWith("<Face triangles=\""))
                {
                    triangles = ligne.Remove(0, "<Face triangles=\"".Length);
                    // If the closing text is absent, IndexOf returns -1 and Remove throws
                    // ArgumentOutOfRangeException.
                    triangles = triangles.Remove(triangles.IndexOf(" \" />", StringComparison.Ordinal));
                }

                if (ligne.StartsWith("<Positions>"))
                {
                    positions = ligne.Remove(0, "<Positions>".Length);
                    positions = positions.Remove(positions.IndexOf(" </Positions>", StringComparison.Ordinal));
                }


                if (ligne.StartsWith("<Normals>"))
                {
                    normals = ligne.Remove(0, "<Normals>".Length);
                    normals = normals.Remove(normals.IndexOf(" </Normals>", StringComparison.Ordinal));

                    // The Normals line completes a mesh; if no Face line came earlier, triangles
                    // is still empty and int.Parse throws in ReadGeometry3D.
                    MeshGeometry3D merged = ReadGeometry3D(triangles, positions, normals);

                    mv3d.Children.Add(new ModelVisual3D { Content = new GeometryModel3D(merged, Materials.White) { BackMaterial = Materials.ToothNormal } });
                }

            }

            // Closing the StreamReader also closes the caller's stream s.
            sr.Close();
            sr.Dispose();

            return Model3DHelper.VisualToModel3DGroup(mv3d);
        }

        public MeshGeometry3D ReadGeometry3D(string Indexes, string Positions, string Normals)
        {
            MeshGeometry3D Triangles = new MeshGeometry3D();

            // Tokens are split on single spaces, so a doubled or leading space yields an empty
            // token and int.Parse throws.
            Triangles.TriangleIndices = new Int32Collection( Indexes.Split(' ').Select(int.Parse));



            string s = Positions;
            Point3D pos = new Point3D();

            int index = 0;
            var points = new Point3DCollection();

            // Values are consumed in threes: "1 2 3 4 5 6" yields (1,2,3) and (4,5,6), while a
            // trailing "7" never completes a point and is dropped.
            foreach (string snew in s.Split(' '))
            {
                index++;

                switch (index)
                {
                    // The en-US culture fixes the dot as the decimal separator whatever the
                    // machine culture, so "0.5" always reads as one half.
                    case 1: pos.X = double.Parse(snew, new CultureInfo("en-US")); break;
                    case 2: pos.Y = double.Parse(snew, new CultureInfo("en-US")); break;
                    case 3: pos.Z = double.Parse(snew, new CultureInfo("en-US")); break;
                }

                if (index == 3)
                {
                    points.Add(pos);
                    pos = new Point3D();
                    index = 0;
                }

            }


            s = Normals;
            Vector3D normals = new Vector3D();
            index = 0;
            var normalsCollection = new Vector3DCollection();
            foreach (string snew in s.Split(' '))
            {
                index++;

                switch (index)
                {
                    case 1: normals.X = double.Parse(snew, new CultureInfo("en-US")); break;
                    case 2: normals.Y = double.Parse(snew, new CultureInfo("en-US")); break;
                    case 3: normals.Z = double.Parse(snew, new CultureInfo("en-US")); break;
                }

                if (index == 3)
                {
                    normalsCollection.Add(normals);
                    normals = new Vector3D();
                    index = 0;
                }

            }

            Triangles.Positions = points;
            Triangles.Normals = normalsCollection;

            return Triangles;
        }
    }
}
