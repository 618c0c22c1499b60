/*
 * Turns an integer grid of rectangular cells laid on a base plane, plus user-drawn apartment
 * curves and a door point, into a Gridhive apartment: a per-cell flag array marking occupied cells
 * and the door side, a door plane, a connector direction, a mesh of occupied cells and a colour.
 * SolveInstance checks for a license session and hands off to SolveLicensed, which builds the cell
 * rectangles, flags them, and optionally derives three further quarter-turned copies from each
 * previous result. Every cell rectangle built during a solve is kept in _previewRectangles, which
 * CollectData empties and DrawViewportWires draws. The context menu lets the user enter, fetch or
 * drop the license key, and expires the solution so the component recomputes.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RhinoLicenseLibrary;


namespace Gridhive
{
    public class GH_MakeApartment : GH_Component, IGH_PreviewObject
    {
		/// <summary>
		/// Input indices must match the order in which RegisterInputParams adds the parameters,
		/// since DA.GetData reads by position.
		/// </summary>
		const int IN_PARAM_APARTMENT_TYPE = 0;
		const int IN_PARAM_BASE_PLANE = 1;
		const int IN_PARAM_X_SIZE = 2;
		const int IN_PARAM_Y_SIZE = 3;
		const int IN_PARAM_DIAGONAL = 4;
		const int IN_PARAM_APARTMENT_CURVES = 5;
		const int IN_PARAM_DOOR_POINT = 6;
        const int IN_PARAM_ROTATE = 7;
		const int IN_PARAM_ASSOCIATED_GEOMETRY = 8;

		const int OUT_PARAM_APARTMENTS = 0;

        // Preview rectangles are regenerated during each SolveInstance pass, clear first in CollectData.
        readonly List<Rectangle3d> _previewRectangles = new List<Rectangle3d>();

        /// <summary>
        /// Arguments are name, nickname, description, category and subcategory; the category is
        /// built from Config values.
        /// </summary>
        public GH_MakeApartment()
          : base("Make Apartment", "Apartment",
              "Make Gridhive Apartment.",
              Config.Company + " " + Config.Title, "Apartment")
        {
            // Message is the small caption Grasshopper shows under the component on the canvas.
            Message = Config.VersionHint;
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap Icon => Properties.IconMkApt;

        /// <summary>
        /// Grasshopper identifies saved component instances by this GUID, so changing it stops
        /// existing definitions from resolving this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("a31fbeb4-f6d6-4ee8-a131-92cc538a800d");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
			// Registered as optional, yet SolveLicensed stops with an error when no type text
			// arrives; the type string also seeds the apartment colour.
			pManager.AddTextParameter("Apartment Type", "AT", "Apartment type:\n", GH_ParamAccess.item);
			pManager[IN_PARAM_APARTMENT_TYPE].Optional = true;

            pManager.AddPlaneParameter("Base Plane", "BP", "Base plane.", GH_ParamAccess.item, Plane.WorldXY);

            // Both sizes count cells, not model units; the defaults give a 5 by 5 grid.
            pManager.AddIntegerParameter("X Size", "X", "X size.", GH_ParamAccess.item, 5);
            pManager.AddIntegerParameter("Y Size", "Y", "Y size.", GH_ParamAccess.item, 5);

            // X and Y of this vector are the width and height of one cell; the default gives 1 by
            // 1 cells.
            pManager.AddVectorParameter("Diagonal", "D", "Diagonal.", GH_ParamAccess.item, new Vector3d(1.0, 1.0, 0.0));

			pManager.AddCurveParameter("Apartment Curves", "AC", "Apartment curves.", GH_ParamAccess.list);
			pManager[IN_PARAM_APARTMENT_CURVES].Optional = true;

			pManager.AddPointParameter("Door Point", "DP", "Door point.", GH_ParamAccess.item);
			pManager[IN_PARAM_DOOR_POINT].Optional = true;

            // When true, three more apartments are output, each turned a quarter from the previous
            // one.
            pManager.AddBooleanParameter("Rotate", "R", "Generate rotated version of the apartment.", GH_ParamAccess.item, false);
            pManager[IN_PARAM_ROTATE].Optional = true;

			pManager.AddGeometryParameter("Associated Geometry", "AG", "Associated geometry.", GH_ParamAccess.list);
			pManager[IN_PARAM_ASSOCIATED_GEOMETRY].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Output List of Apartments is due to the Rotate option which generates 
            // 3 additional apartments.
            pManager.AddParameter(new GH_GridhiveApartmentParameter(), "Apartment", "A", "Gridhive Apartment.", GH_ParamAccess.list);
        }

        public override void CollectData()
        {
            // The base call gathers input data first; the preview list is then emptied so the
            // coming SolveInstance passes start from no rectangles.
            base.CollectData();
            _previewRectangles.Clear();
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Without an active session the component leaves a warning and sets no output, so
            // downstream parameters receive nothing.
            if (!License.AcquireSession(Config.Company, Config.Title, "gridhive", "gridhive"))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Please right-click this component to enter the product key.");
                return;
            }

            SolveLicensed(DA);
        }

        /// <summary>
        /// Reads and validates inputs in a fixed order, returning at the first failure with a
        /// runtime message; cell rectangles are built before the apartment inputs are read, so
        /// their preview can appear even if a later input is rejected.
        /// </summary>
        internal void SolveLicensed(IGH_DataAccess DA)
        {
            var basePlane = default(Plane);
            if (!DA.GetData(IN_PARAM_BASE_PLANE, ref basePlane))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Base plane not provided.");
                return;
            }

            var xSizeInput = 0;
            if (!DA.GetData(IN_PARAM_X_SIZE, ref xSizeInput))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "X size not provided.");
                return;
            }
            // The range is capped at UInt16.MaxValue because the sizes are cast to UInt16 when the
            // apartment is constructed.
            if (xSizeInput <= 0 || xSizeInput > UInt16.MaxValue)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"X size must be between 1 and {UInt16.MaxValue}.");
                return;
            }

            var ySizeInput = 0;
            if (!DA.GetData(IN_PARAM_Y_SIZE, ref ySizeInput))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Y size not provided.");
                return;
            }
            if (ySizeInput <= 0 || ySizeInput > UInt16.MaxValue)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Y size must be between 1 and {UInt16.MaxValue}.");
                return;
            }

            var diagonal = default(Vector3d);
            if (!DA.GetData(IN_PARAM_DIAGONAL, ref diagonal))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Diagonal not provided.");
                return;
            }
            // Cells need positive width and height; zero or negative components would give
            // degenerate or flipped rectangles.
            if (diagonal.X <= 0.0 || diagonal.Y <= 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Diagonal must be positive.");
                return;
            }
            // Only a message is added here; the solve continues and every later use of the
            // diagonal reads only X and Y.
            if (diagonal.Z != 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Diagonal Z axis is not zero. This component ignores the Z axis.");
            }

            // Capacity hint for the row-major cell lists that follow.
            var cellCount = xSizeInput * ySizeInput;
            var cellRectanglesBasedLocation = new List<Rectangle3d>(cellCount);

            // Rows are the outer loop and columns the inner one, so rectangle i sits at index
            // iCell * xSize + jCell, the same indexing the detection loop uses.
            for (var iCell = 0; iCell < ySizeInput; ++iCell)
            {
                for (var jCell = 0; jCell < xSizeInput; ++jCell)
                {
                    // create rectangle based on its column (jCell) and row (iCell)
                    var rectPt = new Point3d((jCell - 0.5) * diagonal.X, (iCell - 0.5) * diagonal.Y, 0);
                    var rectPlane = Plane.WorldXY;

                    // then locate it on base plane
                    rectPlane.Origin = rectPt;
                    // The rectangle is built in world coordinates and then mapped onto the base
                    // plane, so grid coordinates are always measured along the base plane axes.
                    rectPlane.Transform(Transform.PlaneToPlane(Plane.WorldXY, basePlane));

                    var cellRectangle = new Rectangle3d(rectPlane, diagonal.X, diagonal.Y);
                    cellRectanglesBasedLocation.Add(cellRectangle);
                }
            }
            _previewRectangles.AddRange(cellRectanglesBasedLocation);

            // Create apartment

            var apartmentCurvesInput = new List<Curve>();

            var doorPointInput = new Point3d();
            var rotate = false;
            
            var geomInput = new List<IGH_GeometricGoo>();

            var aptType = "";

            // Each of the remaining inputs is required here even where the parameter is registered
            // as optional; a missing item ends the solve with an error message.
            if (!DA.GetData(IN_PARAM_APARTMENT_TYPE, ref aptType))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Apartment type not provided.");
                return;
            }

            if (!DA.GetDataList(IN_PARAM_APARTMENT_CURVES, apartmentCurvesInput) || apartmentCurvesInput.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No apartment curves defined.");
                return;
            }
            // Null entries are rejected before the planarity test, which would otherwise
            // dereference them.
            if (apartmentCurvesInput.Any(c => c == null))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Some Apartment curves are null");
                return;
            }
            if (apartmentCurvesInput.Any(c => !c.IsPlanar()))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Apartment curves must be planar.");
                return;
            }

            if (!DA.GetData(IN_PARAM_DOOR_POINT, ref doorPointInput))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Door point not provided.");
                return;
            }
            
            if (!DA.GetDataList(IN_PARAM_ASSOCIATED_GEOMETRY, geomInput))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Associated geometry not provided.");
                return;
            }
            if (geomInput.Any(g => g == null))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Some Associated geometry is null");
                return;
            }
            if (!DA.GetData(IN_PARAM_ROTATE, ref rotate))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Rotation not defined.");
                return;
            }

            // One byte per cell in the same row-major order as the rectangles.
            var cellFlags = new List<byte>(cellCount);

            // Indices of cells marked as apartment, used afterwards to build the occupied-cell
            // mesh.
            var cellWithAptIndices = new List<int>(cellCount);
            // If the door point falls in no cell, this plane and the connector direction keep
            // their initial values.
            var doorCoordsOnBasePlane = default(Plane);
            var aptConnectorDirection = new IVec2();


            // Detect apartment cells.
            for (var iCell = 0; iCell < ySizeInput; ++iCell)
            {
                for (var jCell = 0; jCell < xSizeInput; ++jCell)
                {
                    // Row-major index into cellRectanglesBasedLocation, matching the order in
                    // which the rectangles were created.
                    var i = iCell * xSizeInput + jCell;

                    // Begin with the simplistic case - the cell is contained within the apartment curve
                    var cellRect = cellRectanglesBasedLocation[i];
                    // The NURBS form is needed for the curve-curve intersection test below.
                    var cellNurbs = cellRect.ToNurbsCurve();
                    // Get rectangles corners
                    var cellCornersBasedOnBasePlane = new[]
                    {
                        cellRect.Corner(0),
                        cellRect.Corner(1),
                        cellRect.Corner(2),
                        cellRect.Corner(3)
                    };

                    // Collects the apartment bit and at most one attach bit for this cell before
                    // it is appended to cellFlags.
                    var flags = (byte) 0;

                    // Check if any apartment curve occupies the cell.
                    foreach (var aptCurve in apartmentCurvesInput)
                    {
                        // The curve is copied because Transform would otherwise change the input
                        // curve itself.
                        var worldApartmentCurve = aptCurve.DuplicateCurve();
                        // transform to world coordinate so bounding box matches location
                        worldApartmentCurve.Transform(Transform.PlaneToPlane(basePlane, Plane.WorldXY));
                        // Taking the bounding box in world space after mapping the base plane to
                        // WorldXY gives a box aligned with the base plane axes once mapped back,
                        // so it lines up with the cell rectangle.
                        var worldApartmentBbox = worldApartmentCurve.GetBoundingBox(false);
                        // Transform back to base plane
                        var apartmentBoundingBox = new Box(worldApartmentBbox);
                        apartmentBoundingBox.Transform(Transform.PlaneToPlane(Plane.WorldXY, basePlane));

                        // we only care about the 4 points
                        if (apartmentBoundingBox.GetCorners().Take(4).All(c => cellRect.Contains(c) == PointContainment.Inside))
                        {
                            flags |= GridhiveBindings.gridhive_cell_flags__apartment();
                            // cellFlags.Count equals the current cell index here, because one flag
                            // byte is appended at the end of every cell.
                            cellWithAptIndices.Add(cellFlags.Count);
                            break;
                        }


                        // Second case: a closed curve that contains all four cell corners encloses
                        // the whole cell, using the active document's absolute tolerance.
                        if (aptCurve.IsClosed && cellCornersBasedOnBasePlane.All(cellCorner => 
                        aptCurve.Contains(cellCorner, basePlane, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance) == PointContainment.Inside))
                        {
                            flags |= GridhiveBindings.gridhive_cell_flags__apartment();
                            cellWithAptIndices.Add(cellFlags.Count);
                            break;
                        }

                        // Last case: any crossing between the cell outline and the curve counts as
                        // occupying the cell, so partly covered cells are marked too.
                        if (Intersection.CurveCurve(cellNurbs, aptCurve, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance).Count > 0)
                        {
                            flags |= GridhiveBindings.gridhive_cell_flags__apartment();
                            cellWithAptIndices.Add(cellFlags.Count);
                            break;
                        }
                    }

                    // Check if cell contains door point.
                    if (cellRect.Contains(doorPointInput) == PointContainment.Inside)
                    {
                        var cellCenterPt = cellRect.Center;
                        var pointVect = doorPointInput - cellCenterPt;

                        // Check if point does not align with cell center axis
                        var posX = Vector3d.Multiply(pointVect, basePlane.XAxis);
                        var posY = Vector3d.Multiply(pointVect, basePlane.YAxis);

                        // The dominant offset picks the side; for an offset of (0.4, 0.1) the door
                        // goes on the positive X edge, and an exact tie falls to the Y branch.
                        if (Math.Abs(posX) > Math.Abs(posY))
                        {
                            if (posX > 0)
                            {
                                flags |= GridhiveBindings.gridhive_cell_flags__attach_pos_x();

                                // Door plane origin is the midpoint of the chosen cell edge in
                                // unplaced grid coordinates; in each branch its X axis points from
                                // that edge back into the cell and its normal stays +Z.
                                doorCoordsOnBasePlane = new Plane(new Point3d((jCell + 0.5) * diagonal.X,
                                        iCell * diagonal.Y, 0), new Vector3d(-1, 0, 0),
                                    new Vector3d(0, -1, 0));
                                aptConnectorDirection.x = 1;
                            }
                            else
                            {
                                flags |= GridhiveBindings.gridhive_cell_flags__attach_neg_x();

                                doorCoordsOnBasePlane = new Plane(new Point3d((jCell - 0.5) * diagonal.X,
                                        iCell * diagonal.Y, 0), new Vector3d(1, 0, 0),
                                    new Vector3d(0, 1, 0));
                                aptConnectorDirection.x = -1;
                            }
                        }
                        else
                        {
                            if (posY > 0)
                            {
                                flags |= GridhiveBindings.gridhive_cell_flags__attach_pos_y();

                                doorCoordsOnBasePlane = new Plane(new Point3d(jCell * diagonal.X, (iCell + 0.5) * diagonal.Y,
                                        0), new Vector3d(0, -1, 0),
                                    new Vector3d(1, 0, 0));
                                aptConnectorDirection.y = 1;
                            }
                            else
                            {
                                flags |= GridhiveBindings.gridhive_cell_flags__attach_neg_y();

                                doorCoordsOnBasePlane = new Plane(new Point3d(jCell * diagonal.X, (iCell - 0.5) * diagonal.Y,
                                        0), new Vector3d(0, 1, 0),
                                    new Vector3d(-1, 0, 0));
                                aptConnectorDirection.y = -1;
                            }
                        }
                    }

                    // Appended after all tests so that cellFlags.Count stays equal to the current
                    // cell index during the tests above.
                    cellFlags.Add(flags);
                }
            }

            // Put the door coordinates back into world space.
            doorCoordsOnBasePlane.Transform(Transform.PlaneToPlane(Plane.WorldXY, basePlane));

            // Create mesh of the cells occupied by the apartment.
            var cellWithAptMesh = new Mesh();
            // One single-quad mesh per marked cell is appended into a combined mesh.
            foreach (var cell in cellWithAptIndices)
            {
                var rect = cellRectanglesBasedLocation[cell];
                var mesh = Mesh.CreateFromPlane(rect.Plane, rect.X, rect.Y, 1, 1);
                cellWithAptMesh.Append(mesh);
            }

            // Determine "semi-random" colour from apartment type.
            var typeHashBytes = BitConverter.GetBytes(aptType.GetHashCode());
            var r = 128 + (typeHashBytes[0] / 2);
            var g = 128 + (typeHashBytes[1] / 2);
            var b = 128 + (typeHashBytes[2] / 2);
            var apartmentColor = Color.FromArgb(r, g, b);

            // Sizes were range-checked above, so these casts to UInt16 cannot truncate.
            var aptOut = new GH_GridhiveApartment(aptType, (UInt16) xSizeInput, (UInt16) ySizeInput,
                cellFlags.ToArray(), doorCoordsOnBasePlane, aptConnectorDirection, geomInput, doorCoordsOnBasePlane, cellWithAptMesh, apartmentColor);
            var outList = new List<GH_GridhiveApartment>
            {
                aptOut
            };

            // Each pass rotates the last apartment in outList, so the three copies are quarter
            // turns of one, two and three steps from the original.
            if (rotate)
            {
                // Calculate rotated apartments on top of current ones.
                // This is done by shifting the base plane and rotating the apartment.
                // After number of rotations transform them back to the original base plane.
                var diagSize = Math.Max((xSizeInput + 1) * diagonal.X, (ySizeInput + 1) * diagonal.Y);
                var rotatedDiag = diagonal;
                for (var rotation = 0; rotation < 3; ++rotation)
                {
                    var previousApartment = outList[outList.Count - 1];

                    var prevCellFlags = previousApartment.CellFlags;
                    var prevXSize = previousApartment.SizeX;
                    var prevYSize = previousApartment.SizeY;
                    var prevConnDir = previousApartment.ConnectorDirection;

                    // Sized by the original cell count, which stays valid because a rotation only
                    // swaps the two sizes.
                    var rotatedFlags = new byte[cellFlags.Count];

                    // Swap sizes
                    var rotXSize = prevYSize;
                    var rotYSize = prevXSize;

                    var nextDir = new IVec2();
                    // Cell width and height swap with every quarter turn, and this carries over
                    // into the next pass.
                    rotatedDiag = new Vector3d(rotatedDiag.Y, rotatedDiag.X, 0);
                    // The connector direction turns a quarter: +X becomes +Y, -X becomes -Y, +Y
                    // becomes -X and -Y becomes +X; a zero direction stays zero.
                    if (prevConnDir.x == 1)
                    {
                        nextDir.y = 1;
                    }
                    else if (prevConnDir.x == -1)
                    {
                        nextDir.y = -1;
                    }
                    else if (prevConnDir.y == 1)
                    {
                        nextDir.x = -1;
                    }
                    else if (prevConnDir.y == -1)
                    {
                        nextDir.x = 1;
                    }


                    // Calculate new door coordinates.
                    var newDoorCoords = new Plane();

                    // Calculate new cell flags
                    for (var i = 0; i < cellCount; ++i)
                    {
                        // Swap cells
                        var x = i % prevXSize;
                        var y = i / prevXSize;

                        // Transpose the matrix (row, col) => (col, row)
                        var swappedRow = x;
                        var swappedCol = y;

                        // Now, rotate the matrix by 90 degree to the right
                        //     012         630
                        //     345   =>    741
                        //     678         852
                        //
                        // This is same as transposing the matrix and reversing
                        // the entries of each row. In this case each row becomes
                        // the column.
                        var rotatedRow = prevYSize - 1 - swappedCol; // after flipping
                        var rotatedCol = swappedRow;

                        // The cell moves to new column prevYSize - 1 - y and new row x; for a
                        // 3-wide, 2-tall grid, index 4 (x 1, y 1) lands at column 0, row 1, index
                        // 2 of the 2-wide grid.
                        var rotationResult = rotatedCol * rotXSize + rotatedRow;
                        var row = rotationResult / rotXSize;
                        var col = rotationResult % rotXSize;

                        var flags = prevCellFlags[i];

                        // Attach flags turn the same way as the connector: -Y becomes +X, +X
                        // becomes +Y, +Y becomes -X and -X becomes -Y; the old bit is cleared so
                        // only one side bit remains.
                        if ((flags & GridhiveBindings.gridhive_cell_flags__attach_neg_y()) != 0)
                        {
                            flags &= (byte) ~GridhiveBindings.gridhive_cell_flags__attach_neg_y();
                            flags |= GridhiveBindings.gridhive_cell_flags__attach_pos_x();

                            // The door plane is rebuilt on the rotated cell's edge in the same
                            // form as the detection loop, using the swapped cell size.
                            newDoorCoords = new Plane(new Point3d((col + 0.5) * rotatedDiag.X, row * rotatedDiag.Y, 0),
                                new Vector3d(-1, 0, 0), new Vector3d(0, -1, 0));
                        }
                        else if ((flags & GridhiveBindings.gridhive_cell_flags__attach_pos_x()) != 0)
                        {
                            flags &= (byte) ~GridhiveBindings.gridhive_cell_flags__attach_pos_x();
                            flags |= GridhiveBindings.gridhive_cell_flags__attach_pos_y();

                            newDoorCoords = new Plane(new Point3d(col * rotatedDiag.X, (row + 0.5) * rotatedDiag.Y, 0),
                                new Vector3d(0, -1, 0), new Vector3d(1, 0, 0));
                        }
                        else if ((flags & GridhiveBindings.gridhive_cell_flags__attach_pos_y()) != 0)
                        {
                            flags &= (byte) ~GridhiveBindings.gridhive_cell_flags__attach_pos_y();
                            flags |= GridhiveBindings.gridhive_cell_flags__attach_neg_x();

                            newDoorCoords = new Plane(new Point3d((col - 0.5) * rotatedDiag.X, row * rotatedDiag.Y, 0),
                                new Vector3d(1, 0, 0), new Vector3d(0, 1, 0));
                        }
                        else if ((flags & GridhiveBindings.gridhive_cell_flags__attach_neg_x()) != 0)
                        {
                            flags &= (byte) ~GridhiveBindings.gridhive_cell_flags__attach_neg_x();
                            flags |= GridhiveBindings.gridhive_cell_flags__attach_neg_y();

                            newDoorCoords = new Plane(new Point3d(col * rotatedDiag.X, (row - 0.5) * rotatedDiag.Y, 0),
                                new Vector3d(0, 1, 0), new Vector3d(-1, 0, 0));
                        }

                        rotatedFlags[rotationResult] = flags;
                    }

                    var rotPlaneBasedMesh = new Mesh();

                    // Translation is along world X and is applied after placing on the base plane,
                    // so copies line up in world X whatever the base plane orientation.
                    var offsetMat = Transform.Translation(diagSize * (rotation + 1), 0, 0);
                    for (var iCell = 0; iCell < rotYSize; ++iCell)
                    {
                        for (var jCell = 0; jCell < rotXSize; ++jCell)
                        {
                            // Create rectangle based on its column (jCell) and row (iCell) and
                            // locate it on base plane
                            var rectPt = new Point3d((jCell - 0.5) * rotatedDiag.X, (iCell - 0.5) * rotatedDiag.Y, 0);
                            var rectPlane = Plane.WorldXY;
                            rectPlane.Origin = rectPt;
                            rectPlane.Transform(Transform.PlaneToPlane(Plane.WorldXY, basePlane));

                            var cellRectangle = new Rectangle3d(rectPlane, rotatedDiag.X, rotatedDiag.Y);
                            cellRectangle.Transform(offsetMat);

                            _previewRectangles.Add(cellRectangle);

                            // Create apartment mesh on cells with apartment
                            var cellIndex = jCell + iCell * rotXSize;
                            if ((rotatedFlags[cellIndex] & GridhiveBindings.gridhive_cell_flags__apartment()) != 0)
                            {
                                var cellMesh = Mesh.CreateFromPlane(cellRectangle.Plane, cellRectangle.X, cellRectangle.Y, 1, 1);
                                rotPlaneBasedMesh.Append(cellMesh);
                            }
                        }
                    }

                    // Placed on the base plane first and then shifted, the same order used for the
                    // rotated cell rectangles.
                    newDoorCoords.Transform(Transform.PlaneToPlane(Plane.WorldXY, basePlane));
                    newDoorCoords.Transform(offsetMat);

                    // The associated geometry list is passed on from the previous apartment
                    // unchanged.
                    var rotAptOut =
                        new GH_GridhiveApartment(aptType, (UInt16) rotXSize, (UInt16) rotYSize, rotatedFlags,
                            doorCoordsOnBasePlane, nextDir, outList[outList.Count - 1].AssociatedGeometry, newDoorCoords,
                            rotPlaneBasedMesh, apartmentColor);
                    outList.Add(rotAptOut);
                }
            }

            // The output holds one apartment, or four when Rotate is true.
            DA.SetDataList(OUT_PARAM_APARTMENTS, outList);
        }


        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            // No extra shaded preview is drawn beyond the base behaviour.
            base.DrawViewportMeshes(args);
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            // Draws every rectangle gathered during the last solution, including the shifted
            // rotated grids, as thin outlines in the current wire colour.
            base.DrawViewportWires(args);

            // Draw preview grid.
            foreach (var rect in _previewRectangles)
            {
                args.Display.DrawPolyline(rect.ToPolyline(), args.WireColour, 1);
            }
        }


        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {

            // The menu depends on whether a "gridhive" session is active: without one it offers
            // entering or fetching a key, with one it offers removal.
            if (!License.HasSession("gridhive"))
            {
                Menu_AppendItem(menu, "Enter License Key", (_, _) =>
                    {
                        // Asks for the product key dialog to appear on the next acquire attempt,
                        // tries to acquire at once, then expires the solution so SolveInstance
                        // reruns with the new license state.
                        License.DisplayProductKeyDialogOnNextAcquireSessionIfNecessary();
                        License.AcquireSession(Config.Company, Config.Title, "gridhive", "gridhive");
                        Instances.ActiveCanvas.Document.ExpireSolution();
                });
                Menu_AppendItem(menu, "Get License Key", (_, _) =>
                {
                    try
                    {
                        // Opens the license page through the shell; any failure is caught and
                        // reported in a message box instead of propagating.
                        Process.Start(new ProcessStartInfo("https://welretro.io/license")
                        {
                            UseShellExecute = true
                        });
                    }
                    catch
                    {
                        Dialogs.ShowMessage("Error opening URL: https://welretro.io/license", "Error message");
                    }
                });
            }
            else
            {
                Menu_AppendItem(menu, "Remove License Key", (_, _) =>
                {
                    // Removal needs a Yes answer; dropping the session and expiring the solution
                    // makes the next solve fail the license check and show its warning.
                    if (MessageBox.Show("Are you sure you want to remove the license key?\nA new valid license key will need to be provided to restore full functionality.", "Remove License Key", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        License.DropSession("gridhive");
                        Instances.ActiveCanvas.Document.ExpireSolution();
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "License key removed.");
                    }
                    else
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "License key preserved.");
                    }
                });
            }             
            // Appends the standard component menu items after the license entries.
            base.AppendAdditionalMenuItems(menu);
        }
    }
}
