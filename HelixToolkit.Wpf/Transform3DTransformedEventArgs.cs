/*
 * Event arguments holding one settable Transform3D, named Delta.
 */
using System;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class Transform3DTransformedEventArgs : EventArgs
    {
        public Transform3D Delta { get; set; }
    }
}
