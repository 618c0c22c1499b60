using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Gridhive;
using Rhino.Geometry;
using Xunit;
using static Host;

public class ZombieTests
{
    // Make Grid's grid, with other door points if given, and Make Apartment's apartments: "A" (1x2, with its three rotations) and "B" (1x1).
    private static GH_GridhiveZombie Zombie(params object[] doors)
    {
        var grid = MakeGrid();
        // Door points are only overridden when given, so Zombie() with no arguments keeps Make
        // Grid's own doors.
        if (doors.Length > 0)
            Set(grid, 6, doors);
        // The grid must run before its output is read into the zombie.
        Run(grid);
        var zombie = new GH_GridhiveZombie();
        Set(zombie, 0, Output(grid)[0]);
        Set(zombie, 1, Apartments(MakeApartment("A", 2, true)).Concat(Apartments(MakeApartment("B", 1, false))).ToArray<object>());
        // Input 4 is the scoring mode; each test overrides this default where it needs another.
        Set(zombie, 4, 0);
        return zombie;
    }

    /// <summary>
    /// Single() fails if the branch holds more than one curve, so each path must hold exactly one
    /// placed apartment.
    /// </summary>
    private static BoundingBox Placed(GH_GridhiveZombie zombie, params int[] path) =>
        ((GH_Curve)((DataTree<IGH_GeometricGoo>)zombie.Params.Output[1].VolatileTree).Branch(new GH_Path(path)).Single()).Value.GetBoundingBox(true);

    [Fact]
    public void MixesApartmentsAndPlacesTheirGeometryThenReusesTheCache()
    {
        var zombie = Zombie();
        Set(zombie, 6, 0, 1);
        Run(zombie);

        Assert.Equal(2, Output(zombie).Single());
        Assert.StartsWith("Gridhive took", Messages(zombie, GH_RuntimeMessageLevel.Blank));
        // A on its door at the core's +y side: cells (2, 1) and (2, 2); then B on (2, 1).
        Assert.Equal((new Point3d(1.6, 0.6, 0), new Point3d(2.4, 2.4, 0)), Rounded(Placed(zombie, 0, 0)));
        Assert.Equal((new Point3d(1.6, 0.6, 0), new Point3d(2.4, 1.4, 0)), Rounded(Placed(zombie, 1, 0)));

        // Only the result index changes here, which is expected to reuse the cached solve rather
        // than solve again.
        Set(zombie, 6, 1);
        Run(zombie);
        Assert.Equal("Gridhive used cached results.", zombie.RuntimeMessages(GH_RuntimeMessageLevel.Blank).Last());
        // The first path element is the result index, so asking only for index 1 leaves only
        // branch {1;0}.
        Assert.Equal(new[] { new GH_Path(1, 0) }, ((DataTree<IGH_GeometricGoo>)zombie.Params.Output[1].VolatileTree).Paths);
        Assert.Empty(zombie.RuntimeMessages(GH_RuntimeMessageLevel.Error));
    }

    [Fact]
    public void ApartmentMixGoalIsIndexedByType()
    {
        var zombie = Zombie();
        Set(zombie, 2, "B");
        Set(zombie, 3, 1);
        Set(zombie, 4, (int)GH_GridhiveResultScoring.ApartmentMix);
        Run(zombie);

        Assert.Empty(zombie.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        Assert.Equal(2, Output(zombie).Single());
        // Result 0 has the footprint B had in the first test, so a mix goal of one "B" ranks the
        // B-only result first.
        Assert.Equal(1.4, Math.Round(Placed(zombie, 0, 0).Max.Y, 9));
    }

    public static IEnumerable<object[]> Doors() => new[]
    {
        new object[] { 1, new object[] { new Point3d(2, 0.5, 0) } },                        // on the core's edge: no connector, one empty result
        new object[] { 2, new object[] { new Point3d(2, 0.3, 0), new Point3d(2, 0.4, 0) } }, // twice on the core's +y side: one connector
    };

    [Theory]
    [MemberData(nameof(Doors))]
    public void ZombieSolvesGridsWithNoOrRepeatedDoors(int resultCount, object[] doors)
    {
        var zombie = Zombie(doors);
        Run(zombie);

        Assert.Empty(zombie.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        Assert.Equal(resultCount, Output(zombie).Single());
    }

    public static IEnumerable<object[]> ErrorPaths() => new[]
    {
        Case("Apartment Mix Type Names and Counts are parallel lists. They should equal number of values", (2, new object[] { "A" })),
        Case("Invalid scoring value: 16", (4, new object[] { 16 })),
        Case("Apartment Mix Type Names and Counts must be nonempty when using Apartment Mix similarity criteria", (4, new object[] { 5 })),
        Case("Apartment Mix Type Counts must be in range [0..255]", (2, new object[] { "A" }), (3, new object[] { 256 }), (4, new object[] { 3 })),
        Case("Unknown apartment type in 'Apartment Mix Type Names': C", (2, new object[] { "C" }), (3, new object[] { 1 }), (4, new object[] { 15 })),
        Case("Result limit must be at least 1.", (5, new object[] { 0 })),
        Case("Result index 2 is out of range.", (6, new object[] { 2 })),
        Case("Too many apartments. Currently supporting 64 apartments.", (1, Enumerable.Repeat<object>(new GH_GridhiveApartment(), 65).ToArray())),
    };

    private static object[] Case(string message, params (int Input, object[] Values)[] inputs) => new object[] { message, inputs };

    [Theory]
    [MemberData(nameof(ErrorPaths))]
    public void ZombieReportsBadInputs(string message, (int Input, object[] Values)[] inputs)
    {
        var zombie = Zombie();
        foreach (var (input, values) in inputs)
            Set(zombie, input, values);
        Run(zombie);

        // Contains rather than Equal, since one bad input may raise several errors.
        Assert.Contains(message, zombie.RuntimeMessages(GH_RuntimeMessageLevel.Error));
    }

    /// <summary>
    /// Rounding to 9 places absorbs floating-point noise from the geometry transforms, and Z is
    /// dropped so only the plan extents are compared.
    /// </summary>
    private static (Point3d, Point3d) Rounded(BoundingBox box) =>
        (new Point3d(Math.Round(box.Min.X, 9), Math.Round(box.Min.Y, 9), 0), new Point3d(Math.Round(box.Max.X, 9), Math.Round(box.Max.Y, 9), 0));
}
