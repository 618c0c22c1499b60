/*
 * Wraps one apartment as Grasshopper goo whose value is its cell flag array, one byte per cell.
 * Its type, size, pivot plane, connector direction, associated geometry, door plane, cell mesh and
 * colour are read-only properties, set once in the constructor. Equality and hashing look only at
 * type, size and flags. The two preview methods draw the cell mesh and the door point in the
 * apartment's own colour.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Display;
using Rhino.Geometry;

namespace Gridhive
{
    /// <summary>
    /// Gridhive apartment: its type, sizes, cell flags (the value) and door, with the geometry that the solver's results place
    /// from PivotPlane, and the cell mesh and door plane to preview in its colour.
    /// </summary>
    public class GH_GridhiveApartment : GH_Goo<byte[]>, IGH_PreviewData
    {
        /// <summary>
        /// The default is a 1x1 gray apartment with one zero flag byte, which passes IsValid since
        /// 1 == 1 * 1.
        /// </summary>
        public GH_GridhiveApartment() : this("", 1, 1, new byte[1], new Plane(), new IVec2(), new List<IGH_GeometricGoo>(), new Plane(), new Mesh(), Color.Gray) { }

        public GH_GridhiveApartment(string type, ushort sizeX, ushort sizeY, byte[] cellFlags, Plane pivotPlane, IVec2 connectorDirection,
            List<IGH_GeometricGoo> associatedGeometry, Plane doorPlane, Mesh cellMesh, Color colour)
            : base(cellFlags)
        {
            Type = type;
            SizeX = sizeX;
            SizeY = sizeY;
            PivotPlane = pivotPlane;
            ConnectorDirection = connectorDirection;
            AssociatedGeometry = associatedGeometry;
            DoorPlane = doorPlane;
            CellMesh = cellMesh;
            Colour = colour;
        }

        public string Type { get; }
        public ushort SizeX { get; }
        public ushort SizeY { get; }
        public byte[] CellFlags => m_value;
        public Plane PivotPlane { get; }
        public IVec2 ConnectorDirection { get; }
        public List<IGH_GeometricGoo> AssociatedGeometry { get; }
        public Plane DoorPlane { get; }
        public Mesh CellMesh { get; }
        public Color Colour { get; }

        /// <summary>
        /// Valid only when there is exactly one flag per cell: a 1x2 apartment needs two bytes.
        /// </summary>
        public override bool IsValid => CellFlags.Length == SizeX * SizeY;
        public override string TypeName => "Gridhive Apartment";
        public override string TypeDescription => "Welretro Gridhive Apartment.";
        /// <summary>
        /// The new instance gets this one's flag array, geometry list and mesh themselves, not
        /// copies of them.
        /// </summary>
        public override IGH_Goo Duplicate() => new GH_GridhiveApartment(Type, SizeX, SizeY, CellFlags, PivotPlane, ConnectorDirection, AssociatedGeometry, DoorPlane, CellMesh, Colour);
        public override string ToString() => $"Gridhive Apartment {Type} {SizeX}x{SizeY}";

        /// <summary>
        /// Planes, connector direction, geometry, mesh and colour play no part, so two apartments
        /// placed differently still compare equal when type, size and flags match.
        /// </summary>
        public override bool Equals(object obj) => obj is GH_GridhiveApartment other && Type == other.Type &&
            SizeX == other.SizeX && SizeY == other.SizeY && CellFlags.SequenceEqual(other.CellFlags);
        /// <summary>
        /// Uses only fields that Equals compares, so equal apartments hash alike; a 1x2 apartment
        /// packs its sizes as 0x10002.
        /// </summary>
        public override int GetHashCode() => (Type ?? "").GetHashCode() ^ ((SizeX << 16) | SizeY);

        public BoundingBox ClippingBox => CellMesh.GetBoundingBox(true);

        /// <summary>
        /// Uses Colour rather than the colour carried in args, as the mesh preview below does with
        /// the material.
        /// </summary>
        public void DrawViewportWires(GH_PreviewWireArgs args) => args.Pipeline.DrawPoint(DoorPlane.Origin, Colour);

        public void DrawViewportMeshes(GH_PreviewMeshArgs args) => args.Pipeline.DrawMeshShaded(CellMesh, new DisplayMaterial(Colour));
    }
}
