using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Gridhive;
using Rhino.Geometry;

// What the host does for the tests: feed inputs, solve behind the licence check, read messages.
internal static class Host
{
    public static void Set(GH_Component component, int input, params object[] values)
    {
        var data = component.Params.Input[input].VolatileData;
        data.Clear();
        data.AddRange(values);
    }

    // As GH_Component.ComputeData does, once the licence check has passed.
    public static void Run(GH_Component component)
    {
        component.ClearData();
        component.CollectData();
        var access = new GH_StructureIterator(component);
        switch (component)
        {
            case GH_MakeGrid grid: grid.SolveLicensed(access); break;
            case GH_MakeApartment apartment: apartment.SolveLicensed(access); break;
            case GH_GridhiveZombie zombie: zombie.SolveLicensed(access); break;
        }
    }

    public static List<object> Output(GH_Component component, int output = 0) => component.Params.Output[output].VolatileData;

    public static string Messages(GH_Component component, GH_RuntimeMessageLevel level) => string.Join("\n", component.RuntimeMessages(level));

    public static Curve Rect(double x, double y, double width, double height) =>
        new Rectangle3d(new Plane(new Point3d(x, y, 0), new Vector3d(1, 0, 0), new Vector3d(0, 1, 0)), width, height).ToNurbsCurve();

    // A 5x3 grid: a core cell at (2, 0) with a door on its +y side, apartment cells in columns 0 to 3, column 4 void.
    public static GH_MakeGrid MakeGrid()
    {
        var grid = new GH_MakeGrid();
        Set(grid, 1, 5);
        Set(grid, 2, 3);
        Set(grid, 4, Rect(1.6, -0.4, 0.8, 0.8));
        Set(grid, 5, Rect(-0.4, -0.4, 3.8, 2.8));
        Set(grid, 6, new Point3d(2, 0.3, 0));
        return grid;
    }

    // A 1 x height apartment with its door on the -y side of its bottom cell, and its outline as geometry.
    public static GH_MakeApartment MakeApartment(string type, int height, bool rotate)
    {
        var apartment = new GH_MakeApartment();
        Set(apartment, 0, type);
        Set(apartment, 2, 1);
        Set(apartment, 3, height);
        Set(apartment, 5, Rect(-0.4, -0.4, 0.8, height - 0.2));
        Set(apartment, 6, new Point3d(0, -0.3, 0));
        Set(apartment, 7, rotate);
        Set(apartment, 8, new GH_Curve(Rect(-0.4, -0.4, 0.8, height - 0.2)));
        return apartment;
    }

    public static List<GH_GridhiveApartment> Apartments(GH_MakeApartment apartment)
    {
        Run(apartment);
        return Output(apartment).Cast<GH_GridhiveApartment>().ToList();
    }

    public static byte Apartment => GridhiveBindings.gridhive_cell_flags__apartment();
    public static byte Core => GridhiveBindings.gridhive_cell_flags__core();
    public static byte PosX => GridhiveBindings.gridhive_cell_flags__attach_pos_x();
    public static byte NegX => GridhiveBindings.gridhive_cell_flags__attach_neg_x();
    public static byte PosY => GridhiveBindings.gridhive_cell_flags__attach_pos_y();
    public static byte NegY => GridhiveBindings.gridhive_cell_flags__attach_neg_y();
}
