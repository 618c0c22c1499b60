// Stand-in for Rhino (RhinoCommon): only the members that Gridhive calls. Rhino is not rebuilt here.
using System;
using System.Drawing;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Rhino
{
    public static class RhinoApp
    {
        public static void WriteLine(string message) => Console.WriteLine(message);
    }

    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; } = new RhinoDoc();
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
    }
}

namespace Rhino.UI
{
    public static class Dialogs
    {
        // Writes the message instead of showing a dialog, so that it never blocks.
        public static void ShowMessage(string message, string title) => Console.WriteLine($"{title}: {message}");
    }
}

namespace Rhino.Display
{
    // No renderer: the pipeline keeps a record of what was drawn, with its colour.
    public class DisplayPipeline
    {
        public readonly List<(object Geometry, Color Colour)> Drawn = new List<(object, Color)>();
        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color, int thickness) => Drawn.Add((polyline, color));
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) => Drawn.Add((mesh, material.Diffuse));
        public void DrawPoint(Point3d point, Color color) => Drawn.Add((point, color));
    }

    public class DisplayMaterial
    {
        public DisplayMaterial(Color diffuse) { Diffuse = diffuse; }
        public Color Diffuse { get; set; }
    }
}
