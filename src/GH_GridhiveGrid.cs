/*
 * Wraps a Gridhive grid as a Grasshopper goo value whose value is the array of per-cell flag
 * bytes, with the grid sizes, door pivots and three preview meshes carried beside it. The
 * constructor stores the array, list and meshes it is given, and Duplicate passes the same
 * references, so a duplicate shares them with the original. Equality and the hash look only at the
 * sizes, flags and pivots, while the clipping box and shaded preview use only the meshes.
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
    /// A grid cell's door point: the connector the solver sees and the plane that apartments are placed on.
    /// </summary>
    public struct Pivot
    {
        public GridhiveConnector Connector;
        public Plane Plane;
    }

    /// <summary>
    /// Gridhive grid: its sizes, cell flags (the value) and pivots, with the core, apartment and void meshes to preview.
    /// </summary>
    public class GH_GridhiveGrid : GH_Goo<byte[]>, IGH_PreviewData
    {
        /// <summary>
        /// A 1x1 grid with one flag byte of zero, no pivots and empty meshes, so IsValid holds
        /// because 1 == 1 * 1.
        /// </summary>
        public GH_GridhiveGrid() : this(1, 1, new byte[1], new List<Pivot>(), new Mesh(), new Mesh(), new Mesh()) { }

        public GH_GridhiveGrid(ushort sizeX, ushort sizeY, byte[] cellFlags, List<Pivot> pivots, Mesh coreMesh, Mesh apartmentMesh, Mesh voidMesh)
            : base(cellFlags)
        {
            SizeX = sizeX;
            SizeY = sizeY;
            Pivots = pivots;
            CoreMesh = coreMesh;
            ApartmentMesh = apartmentMesh;
            VoidMesh = voidMesh;
        }

        public ushort SizeX { get; }
        public ushort SizeY { get; }
        public byte[] CellFlags => m_value;
        public List<Pivot> Pivots { get; }
        public Mesh CoreMesh { get; }
        public Mesh ApartmentMesh { get; }
        public Mesh VoidMesh { get; }

        /// <summary>
        /// There must be exactly one flag byte per cell: a 4x3 grid needs 12 bytes.
        /// </summary>
        public override bool IsValid => CellFlags.Length == SizeX * SizeY;
        public override string TypeName => "Gridhive Grid";
        public override string TypeDescription => "Welretro Gridhive Grid.";
        public override IGH_Goo Duplicate() => new GH_GridhiveGrid(SizeX, SizeY, CellFlags, Pivots, CoreMesh, ApartmentMesh, VoidMesh);
        public override string ToString() => $"Gridhive Grid {SizeX}x{SizeY}";

        /// <summary>
        /// Pivot is a struct, so SequenceEqual compares pivots by their default field-by-field
        /// equality over connector and plane; the meshes are not compared.
        /// </summary>
        public override bool Equals(object obj) => obj is GH_GridhiveGrid other && SizeX == other.SizeX && SizeY == other.SizeY &&
            CellFlags.SequenceEqual(other.CellFlags) && Pivots.SequenceEqual(other.Pivots);
        /// <summary>
        /// The hash comes from the sizes alone, which equal grids share: a 4x3 grid hashes to (4
        /// &lt;&lt; 16) | 3 = 262147.
        /// </summary>
        public override int GetHashCode() => (SizeX << 16) | SizeY;

        public BoundingBox ClippingBox
        {
            get
            {
                var box = CoreMesh.GetBoundingBox(true);
                box.Union(ApartmentMesh.GetBoundingBox(true));
                box.Union(VoidMesh.GetBoundingBox(true));
                return box;
            }
        }

        /// <summary>
        /// Nothing is drawn as wires; the meshes are shaded with dim grey for the core, light green
        /// for apartments and white smoke for void.
        /// </summary>
        public void DrawViewportWires(GH_PreviewWireArgs args) { }

        public void DrawViewportMeshes(GH_PreviewMeshArgs args)
        {
            args.Pipeline.DrawMeshShaded(CoreMesh, new DisplayMaterial(Color.DimGray));
            args.Pipeline.DrawMeshShaded(ApartmentMesh, new DisplayMaterial(Color.LightGreen));
            args.Pipeline.DrawMeshShaded(VoidMesh, new DisplayMaterial(Color.WhiteSmoke));
        }
    }
}
