/*
 * Exercises the Gridhive components through the Host helpers. The tests cover a made grid's cell
 * flags, pivot and meshes, the four quarter turns Make Apartment yields with rotation on, and the
 * previews of the grid and apartment parameters. They also cover the licence gate and the message
 * each input check raises. Each component is built, fed through Set and solved with Run or a
 * document's NewSolution, then read back through its outputs, runtime messages and context menu.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Gridhive;
using Rhino.Geometry;
using RhinoLicenseLibrary;
using Xunit;
using static Host;

public class ComponentTests
{
    [Fact]
    public void MakeGridFlagsCellsAndPivotsAndMeshes()
    {
        var component = MakeGrid();
        Run(component);

        var grid = (GH_GridhiveGrid)Output(component).Single();
        Assert.Equal((5, 3), (grid.SizeX, grid.SizeY));
        // The grid has 5x3 cells; every cell is an apartment cell except those at indices 4, 9 and
        // 14, where i % 5 == 4, which stay 0.
        var expected = Enumerable.Range(0, 15).Select(i => i % 5 == 4 ? (byte)0 : Apartment).ToArray();
        // Cell 2 also carries the core flag and a door on its +y side.
        expected[2] |= (byte)(Core | PosY);
        Assert.Equal(expected, grid.CellFlags);

        var pivot = grid.Pivots.Single();
        // The single pivot sits at cell (2, 0) and faces +y, matching the core's door.
        Assert.Equal((2, 0, 0, 1), (pivot.Connector.position.x, pivot.Connector.position.y, pivot.Connector.direction.x, pivot.Connector.direction.y));
        // The plane origin lies half a cell from the core centre toward the door, and its x axis
        // points along the door direction.
        Assert.Equal(new Point3d(2, 0.5, 0), pivot.Plane.Origin);
        Assert.Equal(new Vector3d(0, 1, 0), pivot.Plane.XAxis);
        // Face counts follow the flags: one core cell; 12 non-void cells less the core, giving 11
        // apartment faces; and 3 void cells.
        Assert.Equal((1, 11, 3), (grid.CoreMesh.Faces.Count, grid.ApartmentMesh.Faces.Count, grid.VoidMesh.Faces.Count));
    }

    [Fact]
    public void MakeApartmentWithRotateTurnsSizesFlagsAndDoors()
    {
        // With rotation on, one input apartment yields four, each a further quarter turn.
        var apartments = Apartments(MakeApartment("A", 2, true));

        Assert.Equal(4, apartments.Count);
        Assert.Equal(new[] { (1, 2), (2, 1), (1, 2), (2, 1) }, apartments.Select(a => ((int)a.SizeX, (int)a.SizeY)));
        // Directions step (0,-1), (1,0), (0,1), (-1,0), a counter-clockwise quarter turn each
        // time, while sizes swap between 1x2 and 2x1.
        Assert.Equal(new[] { (0, -1), (1, 0), (0, 1), (-1, 0) }, apartments.Select(a => (a.ConnectorDirection.x, a.ConnectorDirection.y)));
        // The door flag follows the turn: NegY, then PosX, PosY and NegX, each on the cell that
        // now borders that side.
        Assert.Equal(new[] { Apartment | NegY, Apartment }, apartments[0].CellFlags.Select(f => (int)f));
        Assert.Equal(new[] { Apartment, Apartment | PosX }, apartments[1].CellFlags.Select(f => (int)f));
        Assert.Equal(new[] { Apartment, Apartment | PosY }, apartments[2].CellFlags.Select(f => (int)f));
        Assert.Equal(new[] { Apartment | NegX, Apartment }, apartments[3].CellFlags.Select(f => (int)f));
        // All four keep the same pivot origin, half a cell below the centre of the unrotated
        // bottom cell.
        Assert.All(apartments, a => Assert.Equal(new Point3d(0, -0.5, 0), a.PivotPlane.Origin));
        Assert.All(apartments, a => Assert.Equal("A", a.Type));
    }

    [Fact]
    public void ParametersPreviewWhatTheyHold()
    {
        var component = MakeGrid();
        Run(component);
        var grid = (GH_GridhiveGrid)Output(component).Single();
        var gridParameter = new GH_GridhiveGridParameter();
        gridParameter.VolatileData.Add(grid);
        var args = new GH_PreviewArgs();
        gridParameter.DrawViewportMeshes(args);
        // Meshes are drawn core, apartment, void in that order. The box runs from x = -0.5 to 4.5,
        // which is five unit-wide cells centred on 0 to 4.
        Assert.Equal(new[] { grid.CoreMesh, grid.ApartmentMesh, grid.VoidMesh }, args.Display.Drawn.Select(d => d.Geometry));
        Assert.Equal((-0.5, 4.5), (gridParameter.ClippingBox.Min.X, gridParameter.ClippingBox.Max.X));

        var apartment = Apartments(MakeApartment("A", 2, false)).Single();
        var apartmentParameter = new GH_GridhiveApartmentParameter();
        apartmentParameter.VolatileData.Add(apartment);
        args = new GH_PreviewArgs();
        apartmentParameter.DrawViewportMeshes(args);
        apartmentParameter.DrawViewportWires(args);
        // The cell mesh is drawn first and the door point second, both in the apartment's colour
        // rather than the DarkRed of the preview args.
        Assert.Equal(new object[] { apartment.CellMesh, new Point3d(0, -0.5, 0) }, args.Display.Drawn.Select(d => d.Geometry));
        Assert.All(args.Display.Drawn, d => Assert.Equal(apartment.Colour, d.Colour));
        Assert.Equal(2, apartment.CellMesh.Faces.Count);
    }

    [Fact]
    public void LicenceGateRefusesSolvingAndEnteringAKey()
    {
        var zombie = new GH_GridhiveZombie();
        Set(zombie, 0, new GH_GridhiveGrid());
        Set(zombie, 1, new GH_GridhiveApartment());
        Set(zombie, 4, 0);
        // The document is replaced because Instances holds it in a static property shared by all
        // tests.
        var document = Instances.ActiveCanvas.Document = new GH_Document();
        foreach (var component in new GH_Component[] { MakeGrid(), MakeApartment("A", 2, true), zombie })
            document.AddObject(component, false);
        document.NewSolution(true);

        foreach (GH_Component component in document.Objects)
        {
            // Make Apartment reports the missing key as a warning, the grid and zombie components
            // as an error.
            var level = component is GH_MakeApartment ? GH_RuntimeMessageLevel.Warning : GH_RuntimeMessageLevel.Error;
            Assert.Equal("Please right-click this component to enter the product key.", Messages(component, level));
            Assert.All(component.Params.Output, p => Assert.Empty(p.VolatileData));

            var menu = new ToolStripDropDownMenu();
            component.AppendAdditionalMenuItems(menu);
            Assert.Equal(new[] { "Enter License Key", "Get License Key" }, menu.Items.Cast<ToolStripItem>().Select(i => i.Text));
            // Clicking Enter License Key still opens no session, since the licence library refuses
            // every session, so the message and the empty outputs remain.
            menu.Items[0].PerformClick();
            Assert.False(License.HasSession("gridhive"));
            Assert.Equal("Please right-click this component to enter the product key.", Messages(component, level));
            Assert.All(component.Params.Output, p => Assert.Empty(p.VolatileData));
        }
    }

    /// <summary>
    /// A sentinel meaning leave this input empty, kept distinct from null, which is set as a null
    /// item.
    /// </summary>
    private static readonly object Nothing = new object();
    /// <summary>
    /// A degree-1 open curve through four points, one of them lifted to z = 1, so it is not planar.
    /// </summary>
    private static readonly Curve NonPlanar = NurbsCurve.Create(false, 1, new[] { new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(1, 1, 1), new Point3d(0, 1, 0) });

    /// <summary>
    /// Each row gives whether the grid (else the apartment) component is tested, the input index,
    /// the value, the expected level and text, and whether any output is expected. For example, a Y
    /// size of 70000 exceeds 65535 and stops the grid with an error. A diagonal with z = 1 only
    /// warns, and the grid still outputs.
    /// </summary>
    public static IEnumerable<object[]> InputChecks() => new[]
    {
        new object[] { true, 1, 0, GH_RuntimeMessageLevel.Error, "X size must be between 1 and 65535.", false },
        new object[] { true, 2, 70000, GH_RuntimeMessageLevel.Error, "Y size must be between 1 and 65535.", false },
        new object[] { true, 3, new Vector3d(1, -1, 0), GH_RuntimeMessageLevel.Error, "Diagonal must be positive.", false },
        new object[] { true, 3, new Vector3d(1, 1, 1), GH_RuntimeMessageLevel.Warning, "Diagonal Z axis is not zero. This component ignores the Z axis.", true },
        new object[] { true, 4, Nothing, GH_RuntimeMessageLevel.Warning, "No core curves defined.", true },
        new object[] { true, 4, NonPlanar, GH_RuntimeMessageLevel.Error, "Core Curves must be planar.", false },
        new object[] { true, 5, null, GH_RuntimeMessageLevel.Error, "Some Apartment curves are null", false },
        new object[] { true, 6, Nothing, GH_RuntimeMessageLevel.Warning, "No door points defined.", false },
        new object[] { false, 0, Nothing, GH_RuntimeMessageLevel.Error, "Apartment type not provided.", false },
        new object[] { false, 2, 0, GH_RuntimeMessageLevel.Warning, "X size must be between 1 and 65535.", false },
        new object[] { false, 4, new Vector3d(0, 1, 0), GH_RuntimeMessageLevel.Warning, "Diagonal must be positive.", false },
        new object[] { false, 5, Nothing, GH_RuntimeMessageLevel.Error, "No apartment curves defined.", false },
        new object[] { false, 5, NonPlanar, GH_RuntimeMessageLevel.Warning, "Apartment curves must be planar.", false },
        new object[] { false, 6, Nothing, GH_RuntimeMessageLevel.Error, "Door point not provided.", false },
        new object[] { false, 8, Nothing, GH_RuntimeMessageLevel.Error, "Associated geometry not provided.", false },
        new object[] { false, 8, null, GH_RuntimeMessageLevel.Warning, "Some Associated geometry is null", false },
    };

    [Theory]
    [MemberData(nameof(InputChecks))]
    public void MakeGridAndMakeApartmentCheckTheirInputs(bool grid, int input, object value, GH_RuntimeMessageLevel level, string message, bool hasOutput)
    {
        GH_Component component = grid ? MakeGrid() : MakeApartment("A", 2, false);
        // Nothing calls Set without a value instead; every other value, null included, is set as
        // given.
        if (value == Nothing)
            Set(component, input);
        else
            Set(component, input, value);
        Run(component);

        // Checks only that the message is among those at that level, not that it is the only one.
        Assert.Contains(message, component.RuntimeMessages(level));
        Assert.Equal(hasOutput, Output(component).Count > 0);
    }
}
