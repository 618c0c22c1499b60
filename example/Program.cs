using System;
using System.Linq;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Gridhive;
using Rhino.Geometry;

// The start: does the host's part and no more. It loads the plug-in's components and parameters as Grasshopper does,
// puts them in a document on the active canvas, gives the components a small layout, solves the document, and prints
// each component's messages and context menu.
internal static class Program
{
    private static void Main()
    {
        var objects = typeof(GH_MakeGrid).Assembly.GetExportedTypes()
            .Where(t => typeof(GH_DocumentObject).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
            .Select(t => (GH_DocumentObject)Activator.CreateInstance(t)).ToList();
        var document = Instances.ActiveCanvas.Document;
        foreach (var obj in objects)
        {
            Console.WriteLine($"{obj.Category} / {obj.SubCategory}: {obj.Name} ({obj.Exposure}, icon {obj.Icon_24x24.Width}x{obj.Icon_24x24.Height})");
            document.AddObject(obj, false);
        }

        // A 4x3 floor: a core cell in the middle of the bottom row, apartments around it, a door on the core's +y side.
        var grid = objects.OfType<GH_MakeGrid>().Single();
        Set(grid, 1, 4);
        Set(grid, 2, 3);
        Set(grid, 4, Rectangle(1.6, -0.4, 0.8, 0.8));
        Set(grid, 5, Rectangle(-0.4, -0.4, 3.8, 2.8));
        Set(grid, 6, new Point3d(2, 0.3, 0));

        // A 1x2 apartment with its door on the -y side of its bottom cell.
        var apartment = objects.OfType<GH_MakeApartment>().Single();
        Set(apartment, 0, "A");
        Set(apartment, 2, 1);
        Set(apartment, 3, 2);
        Set(apartment, 5, Rectangle(-0.4, -0.4, 0.8, 1.8));
        Set(apartment, 6, new Point3d(0, -0.3, 0));
        Set(apartment, 7, true);
        Set(apartment, 8, new GH_Curve(Rectangle(-0.4, -0.4, 0.8, 1.8)));

        // The zombie's grid and apartments as a user would internalise them, since wires carry nothing here.
        var zombie = objects.OfType<GH_GridhiveZombie>().Single();
        Set(zombie, 0, new GH_GridhiveGrid());
        Set(zombie, 1, new GH_GridhiveApartment());
        Set(zombie, 4, 0);

        document.NewSolution(true);
        foreach (var component in objects.OfType<GH_Component>())
        {
            Console.WriteLine($"{component.Name} [{component.Message}]");
            foreach (GH_RuntimeMessageLevel level in Enum.GetValues(typeof(GH_RuntimeMessageLevel)))
                foreach (var message in component.RuntimeMessages(level))
                    Console.WriteLine($"  {level}: {message}");
            var menu = new ToolStripDropDownMenu();
            component.AppendAdditionalMenuItems(menu);
            Console.WriteLine("  Menu: " + string.Join(", ", menu.Items.Cast<ToolStripItem>().Select(i => i.Text)));
        }
    }

    private static void Set(GH_Component component, int input, object value)
    {
        component.Params.Input[input].VolatileData.Clear();
        component.Params.Input[input].VolatileData.Add(value);
    }

    private static Curve Rectangle(double x, double y, double width, double height) =>
        new Rectangle3d(new Plane(new Point3d(x, y, 0), new Vector3d(1, 0, 0), new Vector3d(0, 1, 0)), width, height).ToNurbsCurve();
}
