/*
 * Builds a Grasshopper component that lays a rectangular grid of cells on a base plane and
 * classifies each cell against core outlines, apartment outlines and door points. The result is
 * packed into a grid object on the single output. SolveInstance checks for a license session, then
 * hands off to SolveLicensed, which validates inputs, lays out the cell rectangles, derives one
 * flag byte per cell plus a list of door pivots, and splits the cells into three meshes. The cell
 * rectangles are also kept in a field that CollectData empties before each solution and
 * DrawViewportWires outlines. The context menu enters, fetches or removes a license key; entering
 * or removing one expires the document solution so the license check runs again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using System.Drawing;
using System.Windows.Forms;
using Rhino;
using Rhino.Geometry.Intersect;
using RhinoLicenseLibrary;

namespace Gridhive
{
    public class GH_MakeGrid : GH_Component, IGH_PreviewObject
    {
        /// <summary>
        /// Input indices must match the order in which RegisterInputParams adds the parameters,
        /// since SolveLicensed reads inputs by these numbers.
        /// </summary>
        private const int IN_PARAM_BASE_PLANE = 0;
        private const int IN_PARAM_X_SIZE = 1;
        private const int IN_PARAM_Y_SIZE = 2;
        private const int IN_PARAM_DIAGONAL = 3;
        private const int IN_PARAM_CORE_CURVES = 4;
        private const int IN_PARAM_APARTMENT_CURVES = 5;
        private const int IN_PARAM_DOOR_POINTS = 6;
        private const int OUT_PARAM_GRID = 0;

        /// <summary>
        /// Cell rectangles from every SolveInstance call of the current solution, drawn as wires in
        /// the viewport; CollectData empties it before the next solution starts.
        /// </summary>
        private List<Rectangle3d> _previewRectangles = new List<Rectangle3d>();

        public GH_MakeGrid() : base("Make Grid", "Grid", "Make Gridhive grid.", Config.Company + " " + Config.Title, "Grid")
        {
            Message = Config.VersionHint;
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override Bitmap Icon => Properties.IconMkGrd;
        public override Guid ComponentGuid => new Guid("2b43ecd4-457e-426a-a45f-572c4db155e0");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPlaneParameter("Base Plane", "P", "Base Plane.", GH_ParamAccess.item, Plane.WorldXY);
            pManager.AddIntegerParameter("X Size", "X", "X Size.", GH_ParamAccess.item, 10);
            pManager.AddIntegerParameter("Y Size", "Y", "Y Size.", GH_ParamAccess.item, 10);
            pManager.AddVectorParameter("Diagonal", "D", "Diagonal.", GH_ParamAccess.item, new Vector3d(1, 1, 0));
            pManager.AddCurveParameter("Core Curves", "C", "Core Curves.", GH_ParamAccess.list);
            // Core, apartment and door inputs are optional so an unconnected input reaches
            // SolveLicensed as an empty list instead of blocking the solve; an empty door list
            // still stops it there.
            pManager[IN_PARAM_CORE_CURVES].Optional = true;
            pManager.AddCurveParameter("Apartment Curves", "A", "Apartment Curves.", GH_ParamAccess.list);
            pManager[IN_PARAM_APARTMENT_CURVES].Optional = true;
            pManager.AddPointParameter("Door Points", "D", "Door Points.", GH_ParamAccess.list);
            pManager[IN_PARAM_DOOR_POINTS].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new GH_GridhiveGridParameter(), "Grid", "G", "Gridhive grid.", GH_ParamAccess.item);
        }

        public override void CollectData()
        {
            base.CollectData();
            // Cleared here, before any SolveInstance call, because SolveLicensed appends with
            // AddRange; without this the outlines from earlier solutions would keep piling up.
            _previewRectangles.Clear();
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!License.AcquireSession(Config.Company, Config.Title, "gridhive", "gridhive"))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Please right-click this component to enter the product key.");
                return;
            }

            // A failed session check returns before any output or preview data is produced.
            SolveLicensed(DA);
        }

        internal void SolveLicensed(IGH_DataAccess DA)
        {
            Plane basePlane = new Plane();
            if (!DA.GetData(IN_PARAM_BASE_PLANE, ref basePlane))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Base plane not provided.");
                return;
            }

            int xSize = 0;
            if (!DA.GetData(IN_PARAM_X_SIZE, ref xSize))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "X size not provided.");
                return;
            }
            // The upper bound exists because both sizes are cast to ushort when the grid object is
            // built.
            if (xSize <= 0 || xSize > ushort.MaxValue)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"X size must be between 1 and {ushort.MaxValue}.");
                return;
            }

            int ySize = 0;
            if (!DA.GetData(IN_PARAM_Y_SIZE, ref ySize))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Y size not provided.");
                return;
            }
            if (ySize <= 0 || ySize > ushort.MaxValue)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Y size must be between 1 and {ushort.MaxValue}.");
                return;
            }

            Vector3d diagonal = new Vector3d();
            if (!DA.GetData(IN_PARAM_DIAGONAL, ref diagonal))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Diagonal not provided.");
                return;
            }
            // Zero or negative cell sizes would give degenerate or flipped rectangles, so both
            // components must be strictly positive.
            if (diagonal.X <= 0 || diagonal.Y <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Diagonal must be positive.");
                return;
            }
            if (diagonal.Z != 0)
            {
                // Only a warning: the solve continues, and the Z component is simply never read
                // below.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Diagonal Z axis is not zero. This component ignores the Z axis.");
            }

            int cellCount = xSize * ySize;
            var cellRectangles = new List<Rectangle3d>(cellCount);
            for (int y = 0; y < ySize; y++)
            {
                for (int x = 0; x < xSize; x++)
                {
                    // The rectangle grows from this corner by one diagonal in X and Y, so cell (x,
                    // y) spans (x - 0.5) to (x + 0.5) cell widths and is centred on (x * X, y *
                    // Y). For example, with diagonal (2, 3), cell (1, 0) spans X 1..3 and Y
                    // -1.5..1.5, centred at (2, 0).
                    Point3d origin = new Point3d((x - .5) * diagonal.X, (y - .5) * diagonal.Y, 0);
                    Plane p = Plane.WorldXY;
                    p.Origin = origin;
                    // The cell is laid out in world XY and then mapped onto the base plane, so
                    // every later cell coordinate is relative to the base plane origin and axes.
                    p.Transform(Transform.PlaneToPlane(Plane.WorldXY, basePlane));
                    Rectangle3d rectangle = new Rectangle3d(p, diagonal.X, diagonal.Y);
                    // Cells are added row by row with x varying fastest, so cell (x, y) sits at
                    // index y * xSize + x.
                    cellRectangles.Add(rectangle);
                }
            }

            // Added before the curve and door checks, so the grid outline still previews when one
            // of those checks ends the solve early.
            _previewRectangles.AddRange(cellRectangles);

            var coreCurves = new List<Curve>();
            var apartmentCurves = new List<Curve>();
            var pivots = new List<Point3d>();

            DA.GetDataList(IN_PARAM_CORE_CURVES, coreCurves);
            if (coreCurves.Count == 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No core curves defined.");
            if (coreCurves.Any(c => c == null))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Some core curves are null");
                return;
            }
            if (coreCurves.Any(c => !c.IsPlanar()))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Core Curves must be planar.");
                return;
            }
            DA.GetDataList(IN_PARAM_APARTMENT_CURVES, apartmentCurves);
            if (apartmentCurves.Any(c => c == null))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Some Apartment curves are null");
                return;
            }
            if (apartmentCurves.Any(c => !c.IsPlanar()))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Apartment curves must be planar.");
                return;
            }
            // Without door points the solve stops with no grid output, though the cell outlines
            // are already queued for preview.
            if (!DA.GetDataList(IN_PARAM_DOOR_POINTS, pivots) || pivots.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No door points defined.");
                return;
            }

            var cellFlags = new List<byte>(cellCount);
            var apartmentIndices = new HashSet<int>(cellCount);
            var coreIndices = new HashSet<int>(cellCount);
            var cellPivots = new List<Pivot>();

            for (int y = 0; y < ySize; y++)
            {
                for (int x = 0; x < xSize; x++)
                {
                    // Same row-major index as the layout loop. Example: xSize 3, cell (1, 2) is
                    // index 7.
                    int cellIdx = y * xSize + x;
                    var cellRect = cellRectangles[cellIdx];
                    var cellRectCurve = cellRect.ToNurbsCurve();
                    var cellRectCorners = new[]
                    {
                        cellRect.Corner(0), cellRect.Corner(1), cellRect.Corner(2), cellRect.Corner(3)
                    };
                    // One byte of bits per cell; each check ORs in a bit supplied by the binding
                    // functions.
                    byte flags = 0;
                    foreach (var aptCurve in apartmentCurves)
                    {
                        // The copy is mapped into world XY so that GetBoundingBox is aligned with
                        // the base plane axes; the box is then mapped back so its corners lie in
                        // base plane space.
                        var c = aptCurve.DuplicateCurve();
                        c.Transform(Transform.PlaneToPlane(basePlane, Plane.WorldXY));
                        var bb = c.GetBoundingBox(false);
                        var bbx = new Box(bb);
                        bbx.Transform(Transform.PlaneToPlane(Plane.WorldXY, basePlane));
                        // First case: the curve's bounding box lies inside the cell, meaning the
                        // apartment outline fits within this single cell.
                        if (bbx.GetCorners().Take(4).All(c => cellRect.Contains(c) == PointContainment.Inside))
                        {
                            flags |= GridhiveBindings.gridhive_cell_flags__apartment();
                            apartmentIndices.Add(cellFlags.Count);
                            break;
                        }
                        // Second case: all four cell corners fall inside a closed apartment
                        // outline, meaning the cell is fully covered by it.
                        if (aptCurve.IsClosed && cellRectCorners.All(cellCorner => aptCurve.Contains(cellCorner, basePlane, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance)
                            == PointContainment.Inside))
                        {
                            flags |= GridhiveBindings.gridhive_cell_flags__apartment();
                            apartmentIndices.Add(cellFlags.Count);
                            break;
                        }
                        // Third case: the cell boundary crosses the outline, meaning partial
                        // overlap. Every case breaks out, so the bit is set and the index added at
                        // most once per cell.
                        if (Intersection.CurveCurve(cellRectCurve, aptCurve, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance,
                            RhinoDoc.ActiveDoc.ModelAbsoluteTolerance).Count > 0)
                        {
                            flags |= GridhiveBindings.gridhive_cell_flags__apartment();
                            apartmentIndices.Add(cellFlags.Count);
                            break;
                        }
                    }
                    // Same three tests as for apartments, except that every bounding box corner is
                    // tested. A cell can carry both the core and the apartment bits.
                    foreach (var coreCurve in coreCurves)
                    {
                        var c = coreCurve.DuplicateCurve();
                        c.Transform(Transform.PlaneToPlane(basePlane, Plane.WorldXY));
                        var bb = c.GetBoundingBox(false);
                        var bbx = new Box(bb);
                        bbx.Transform(Transform.PlaneToPlane(Plane.WorldXY, basePlane));
                        if (bbx.GetCorners().All(c => cellRect.Contains(c) == PointContainment.Inside))
                        {
                            flags |= GridhiveBindings.gridhive_cell_flags__core();
                            coreIndices.Add(cellFlags.Count);
                            break;
                        }
                        if (coreCurve.IsClosed && cellRectCorners.All(cellCorner => coreCurve.Contains(cellCorner, basePlane, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance) == PointContainment.Inside))
                        {
                            flags |= GridhiveBindings.gridhive_cell_flags__core();
                            coreIndices.Add(cellFlags.Count);
                            break;
                        }
                        if (Intersection.CurveCurve(cellRectCurve, coreCurve, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance).Count > 0)
                        {
                            flags |= GridhiveBindings.gridhive_cell_flags__core();
                            coreIndices.Add(cellFlags.Count);
                            break;
                        }
                    }
                    foreach (var pivot in pivots)
                    {
                        // Only an Inside result counts, so a door point on a cell edge adds no
                        // pivot. Several door points in one cell each add a pivot and can set
                        // several attach bits.
                        if (cellRect.Contains(pivot) == PointContainment.Inside)
                        {
                            Point3d origin = cellRect.Center;
                            Vector3d delta = pivot - origin;
                            // Dot products give the door point's offset from the cell centre along
                            // the base plane axes.
                            double xLocal = Vector3d.Multiply(delta, basePlane.XAxis);
                            double yLocal = Vector3d.Multiply(delta, basePlane.YAxis);

                            Plane p = new Plane();
                            IVec2 pos;
                            IVec2 dir;
                            // The larger offset picks the side of the cell. Example: a local
                            // offset of (0.3, -0.1) picks +X. A tie, including a point exactly at
                            // the centre, falls to the Y branch, and zero Y then picks -Y.
                            if (Math.Abs(xLocal) > Math.Abs(yLocal))
                            {
                                if (xLocal > 0)
                                {
                                    flags |= GridhiveBindings.gridhive_cell_flags__attach_pos_x();
                                    // Plane at the midpoint of the +X edge, since the cell centre
                                    // is at x * X. Its X axis points out of the cell; all four
                                    // branches keep the normal at +Z.
                                    p = new Plane(
                                        new Point3d((x + .5) * diagonal.X, y * diagonal.Y, 0),
                                        new Vector3d(1, 0, 0),
                                        new Vector3d(0, 1, 0)
                                    );
                                    dir.x = 1;
                                    dir.y = 0;
                                    // Position is always the cell's own grid coordinate; only the
                                    // direction differs by side, as a unit step toward the
                                    // neighbouring cell.
                                    pos.x = x;
                                    pos.y = y;
                                }
                                else
                                {
                                    flags |= GridhiveBindings.gridhive_cell_flags__attach_neg_x();
                                    p = new Plane(
                                        new Point3d((x - .5) * diagonal.X, y * diagonal.Y, 0),
                                        new Vector3d(-1, 0, 0),
                                        new Vector3d(0, -1, 0)
                                    );
                                    dir.x = -1;
                                    dir.y = 0;
                                    pos.x = x;
                                    pos.y = y;
                                }
                            }
                            else
                            {
                                if (yLocal > 0)
                                {
                                    flags |= GridhiveBindings.gridhive_cell_flags__attach_pos_y();
                                    p = new Plane(
                                        new Point3d(x * diagonal.X, (y + .5) * diagonal.Y, 0),
                                        new Vector3d(0, 1, 0),
                                        new Vector3d(-1, 0, 0)
                                    );
                                    dir.x = 0;
                                    dir.y = 1;
                                    pos.x = x;
                                    pos.y = y;
                                }
                                else
                                {
                                    flags |= GridhiveBindings.gridhive_cell_flags__attach_neg_y();
                                    p = new Plane(
                                        new Point3d(x * diagonal.X, (y - .5) * diagonal.Y, 0),
                                        new Vector3d(0, -1, 0),
                                        new Vector3d(1, 0, 0)
                                    );
                                    dir.x = 0;
                                    dir.y = -1;
                                    pos.x = x;
                                    pos.y = y;
                                }
                            }
                            // Like the cell rectangles, the edge plane is built in world XY and
                            // then mapped onto the base plane.
                            p.Transform(Transform.PlaneToPlane(Plane.WorldXY, basePlane));
                            Pivot cellPivot = new Pivot();
                            cellPivot.Connector.position = pos;
                            cellPivot.Connector.direction = dir;
                            cellPivot.Plane = p;
                            cellPivots.Add(cellPivot);
                        }
                    }
                    // Appended after all three checks, which keeps cellFlags in step with cellIdx.
                    cellFlags.Add(flags);
                }
            }

            var coreMesh = new Mesh();
            var apartmentMesh = new Mesh();
            var voidMesh = new Mesh();
            for (int i = 0; i < cellRectangles.Count; i++)
            {
                var rect = cellRectangles[i];
                // One quad per cell, built over the rectangle's own plane and extents.
                var m = Mesh.CreateFromPlane(rect.Plane, rect.X, rect.Y, 1, 1);
                // Core takes precedence over apartment, so each cell lands in exactly one of the
                // three meshes.
                if (coreIndices.Contains(i))
                {
                    coreMesh.Append(m);
                }
                else if (apartmentIndices.Contains(i))
                {
                    apartmentMesh.Append(m);
                }
                else
                {
                    voidMesh.Append(m);
                }
            }
            // The size casts cannot truncate because both sizes were range-checked above;
            // cellFlags holds one byte per cell in row-major order.
            var grid = new GH_GridhiveGrid((ushort)xSize, (ushort)ySize, cellFlags.ToArray(), cellPivots, coreMesh, apartmentMesh, voidMesh);
            DA.SetData(OUT_PARAM_GRID, grid);
        }

        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            base.DrawViewportMeshes(args);
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);
            foreach (var r in _previewRectangles)
            {
                // Each outline is drawn one pixel thick in the component's wire colour.
                args.Display.DrawPolyline(r.ToPolyline(), args.WireColour, 1);
            }
        }

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            // Menu items depend on whether a session is already held.
            if (!License.HasSession("gridhive"))
            {
                Menu_AppendItem(menu, "Enter License Key", (_, _) =>
                {
                    // Requests the key dialog and then acquires right away, so the user can enter
                    // a key; expiring the solution reruns SolveInstance and its license check.
                    License.DisplayProductKeyDialogOnNextAcquireSessionIfNecessary();
                    License.AcquireSession(Config.Company, Config.Title, "gridhive", "gridhive");
                    Grasshopper.Instances.ActiveCanvas.Document.ExpireSolution();
                });

                Menu_AppendItem(menu, "Get License Key", (_, _) =>
                {
                    try
                    {
                        // Opens the license page through the shell so the default browser handles
                        // it; if that throws, a message shows the address instead.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                        {
                            FileName = "https://welretro.io/license", UseShellExecute = true
                        });
                    }
                    catch
                    {
                        Rhino.UI.Dialogs.ShowMessage("Error opening URL: https://welretro.io/license", "Error message");
                    }
                });
            }
            else
            {
                Menu_AppendItem(menu, "Remove License Key", (_, _) =>
                {
                    if (MessageBox.Show("Are you sure you want to remove the license key?\nA new valid license key will need to be provided to restore full functionality.", "Remove License Key", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        // Dropping the session and expiring the solution makes the next
                        // SolveInstance fail its license check and stop with an error.
                        License.DropSession("gridhive");
                        Grasshopper.Instances.ActiveCanvas.Document.ExpireSolution();
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "License key removed.");
                    }
                    else
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "License key preserved.");
                    }
                });
            }

            base.AppendAdditionalMenuItems(menu);
        }
    }
}
