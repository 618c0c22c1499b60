/*
 * Places a list of apartment cell shapes onto a grid through the native Gridhive solver, and
 * rebuilds the chosen results as geometry moved onto the grid's connector planes. SolveInstance
 * checks for a license session and then calls SolveLicensed, which checks the inputs, maps
 * apartment type names to numbers, pads the apartment list to 64 and compares every input except
 * the result indices with the values kept from the last run. Only when something differs does it
 * pin the cell arrays, call the solver, and copy the connector planes and each result's
 * connector-to-apartment assignments into instance fields before freeing the native results.
 * Because those fields outlive the call, asking for other result indices reuses them without
 * solving again. The context menu enters, opens or removes the license key and expires the
 * document so the component solves again.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using RhinoLicenseLibrary;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;


namespace Gridhive
{
    /// <summary>
    /// A Gridhive component that sports a "zombie" solver.
    /// No need to recompute when requesting a different result.
    /// </summary>
    public class GH_GridhiveZombie : GH_Component
    {
        #region Constructor

        /// <summary>
        /// Sets the display name, nickname, description, category and subcategory shown in the
        /// Grasshopper toolbar.
        /// </summary>
        public GH_GridhiveZombie() : base("Mix Apartments Zombie", "GridhiveZomb",
            "Use Zombie Gridhive to mix apartments with no need to recompute when requesting a different result.",
            Config.Company + " " + Config.Title,
            "Gridhive")
        {
            // Shows the version hint under the component on the canvas.
            this.Message = Config.VersionHint;
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap Icon => Properties.IconGridhive;

        public override Guid ComponentGuid => new Guid("3fd73878-a131-4854-a74c-0a1f87340d08");

        #endregion

        #region Constants

        /// <summary>
        /// Size of the padded apartment list and of the pointer array passed to the solver; the 64
        /// fixed pointers further down must match this value.
        /// </summary>
        private const int MAX_APARTMENT_COUNT = 64;
        /// <summary>
        /// Passed to the solver as max_connectors in GridhiveConfig.
        /// </summary>
        private const ushort MAX_CONNECTORS = 16;
        private const ushort STRIP_MAX_CONNECTORS = 16;

        /// <summary>
        /// Input indices must follow the order of the AddParameter calls in RegisterInputParams,
        /// because both Optional and DA.GetData look inputs up by position.
        /// </summary>
        private const int IN_PARAM_GRID = 0;
        private const int IN_PARAM_APARTMENTS = 1;
        private const int IN_PARAM_APARTMENT_MIX_TYPE_NAMES = 2;
        private const int IN_PARAM_APARTMENT_MIX_TYPE_COUNTS = 3;
        private const int IN_PARAM_RESULT_SCORING = 4;
        private const int IN_PARAM_RESULT_LIMIT = 5;
        private const int IN_PARAM_RESULT_INDICES = 6;

        /// <summary>
        /// Output indices, in the order the outputs are registered.
        /// </summary>
        private const int OUT_PARAM_RESULT_COUNT = 0;
        private const int OUT_PARAM_RECONSTRUCTED_APARTMENTS = 1;

        /// <summary>
        /// One-element placeholder used when no scoring criteria apply: `fixed` needs the address
        /// of element 0, which an empty array does not have, so this array is pinned and a length
        /// of 0 is passed instead.
        /// </summary>
        private static GridhiveScoringCriterion[] _emptyScoringCriteria = new GridhiveScoringCriterion[1];
        /// <summary>
        /// One-element placeholder for an empty mix goal, pinned for the same reason as the empty
        /// scoring criteria, with a length of 0 passed alongside it.
        /// </summary>
        private static byte[] _emptyApartmentMixGoal = new byte[1];

        #endregion

        #region Inputs & Outputs

        /// <summary>
        /// Registers the seven inputs; their positions match the IN_PARAM_ constants.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter(new GH_GridhiveGridParameter(),
                "Grid", "G", "Gridhive grid.", GH_ParamAccess.item);

            pManager.AddParameter(new GH_GridhiveApartmentParameter(),
                "Apartments", "A", "Gridhive apartments.", GH_ParamAccess.list);

            pManager.AddTextParameter("Apartment Mix Type Names", "AMTN",
                "Names of types of apartments in the apartment mix. Should match with names assigned to apartments. Should not be empty, if scoring with apartment mix similarity.",
                GH_ParamAccess.list);
            // Names and counts may be left unconnected; SolveLicensed only insists on them for
            // scorings that use apartment mix similarity.
            pManager[IN_PARAM_APARTMENT_MIX_TYPE_NAMES].Optional = true;

            pManager.AddIntegerParameter("Apartment Mix Type Counts", "AMTC",
                "Counts of types of apartments in the apartment mix. Should not be empty, if scoring with apartment mix similarity. This list is parallel to the 'Apartment Mix Type Names' list.",
                GH_ParamAccess.list);
            pManager[IN_PARAM_APARTMENT_MIX_TYPE_COUNTS].Optional = true;

            pManager.AddIntegerParameter("Result Scoring", "RS",
                "Order results based on given scoring scheme. These are:" + 
                "\n0  = No scoring, result order is implementation dependent" +
                "\n1  = Score by Liveable Area (larger is better)" +
                "\n2  = Score by Bubble Area (smaller is better)" +
                "\n3  = Score by Apartment Mix Similarity (closer is better)" +
                "\n4  = Score by Liveable Area (larger is better) and then by Bubble Area (smaller is better)" +
                "\n5  = Score by Liveable Area (larger is better) and then by Apartment Mix Similarity (closer is better)" +
                "\n6  = Score by Liveable Area (larger is better), Bubble Area (smaller is better) and then by Apartment Mix Similarity (closer is better)" +
                "\n7  = Score by Liveable Area (larger is better), Apartment Mix Similarity (closer is better) and then by Bubble Area (smaller is better)" +
                "\n8  = Score by Bubble Area (smaller is better) and then by Liveable Area (larger is better)" +
                "\n9  = Score by Bubble Area (smaller is better) and then by Apartment Mix Similarity (closer is better)" +
                "\n10 = Score by Bubble Area (smaller is better), Liveable Area (larger is better) and then by Apartment Mix Similarity (closer is better)" +
                "\n11 = Score by Bubble Area (smaller is better), Apartment Mix Similarity (closer is better) and then by Liveable Area (larger is better)" +
                "\n12 = Apartment Mix Similarity (closer is better) and then by Liveable Area (larger is better)" +
                "\n13 = Apartment Mix Similarity (closer is better) and then by Bubble Area (smaller is better)" +
                "\n14 = Apartment Mix Similarity (closer is better), Liveable Area (larger is better) and then by Bubble Area (smaller is better)" +
                "\n15 = Apartment Mix Similarity (closer is better), Bubble Area (smaller is better) and then by Liveable Area (larger is better)\n",
                GH_ParamAccess.item
                );
            // Enum.GetNames returns names ordered by value, so pairing each name with its position
            // gives the right number only while the enum values run 0, 1, 2 and so on without
            // gaps.
            string[] resultScoringNames = Enum.GetNames(typeof(GH_GridhiveResultScoring));

            // Adds the scoring names as named values so the integer input can offer them by name.
            if (pManager[IN_PARAM_RESULT_SCORING] is Param_Integer paramResultScoring)
            {
                for (int i = 0; i < resultScoringNames.Length; i++)
                {
                    paramResultScoring.AddNamedValue(resultScoringNames[i], i);
                }
            }

            // Defaults to 10000; SolveLicensed rejects values below 1.
            pManager.AddIntegerParameter("Result Limit", "RL",
                "Maximum amount of results to output.",
                GH_ParamAccess.item, 10000);

            // Defaults to the single index 0, so the best-ranked result is shown unless other
            // indices are given.
            pManager.AddIntegerParameter("Result Indices", "RI",
                "Indices of the results to output.",
                GH_ParamAccess.list, new List<int>{ 0 });
        }

        /// <summary>
        /// Result Count is a single integer; Reconstructed Apartments is a tree with one branch per
        /// result and connector.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddIntegerParameter("Result Count", "RC", "Number of results.", GH_ParamAccess.item);

            pManager.AddGeometryParameter("Reconstructed Apartments",
                "A", "Reconstructed apartments.", GH_ParamAccess.tree);
        }
        #endregion

        /// <summary>
        /// Inputs of the last run that reached the solver. They are compared with the current
        /// inputs to decide whether the cached results can be reused.
        /// </summary>
        GH_GridhiveGrid _previousGrid = new GH_GridhiveGrid();
        List<GH_GridhiveApartment> _previousApartments = new List<GH_GridhiveApartment>();
        List<string> _previousApartmentMixTypeNames = new List<string>();
        List<int> _previousApartmentMixTypeCounts = new List<int>();

        /// <summary>
        /// Scoring and limit of the last solver run; they change the result set, so they take part
        /// in the cache check.
        /// </summary>
        GH_GridhiveResultScoring _previousResultScoring;
        int _previousResultLimit;

        /// <summary>
        /// Connector index in the solver's connector list mapped to the plane of the grid pivot
        /// whose connector matched it.
        /// </summary>
        Dictionary<int, Plane> _cachedConnectorMap = new Dictionary<int, Plane>();
        /// <summary>
        /// One array per solver result, in the solver's order. Each entry is the apartment index
        /// assigned to a connector, or ushort.MaxValue when no apartment is assigned.
        /// </summary>
        List<ushort[]> _cachedResultConnectorAssignments = new List<ushort[]>();

        /// <summary>
        /// Gates solving on a license session. Without one the component shows only an error and
        /// sets no outputs.
        /// </summary>
        protected override unsafe void SolveInstance(IGH_DataAccess DA)
        {
            // Checking license
            if (!License.AcquireSession(Config.Company, Config.Title, "gridhive", "gridhive"))
            {
                // The message points to the context menu built in AppendAdditionalMenuItems, which
                // holds the key entry item.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Please right-click this component to enter the product key.");
                return;
            }

            SolveLicensed(DA);
        }

        /// <summary>
        /// Checks the inputs and returns early with a runtime message on the first problem. It then
        /// refreshes the caches if the inputs changed, and finally builds the outputs from the
        /// cached results and the current apartment list.
        /// </summary>
        internal unsafe void SolveLicensed(IGH_DataAccess DA)
        {
            // Grid
            GH_GridhiveGrid grid = new GH_GridhiveGrid();
            // The grid starts as a new default instance, so it is still used if no grid value is
            // read.
            DA.GetData(IN_PARAM_GRID, ref grid);

            // Apartments
            List<GH_GridhiveApartment> apartments = new List<GH_GridhiveApartment>();
            DA.GetDataList(IN_PARAM_APARTMENTS, apartments);

            // With no apartments the solver is never called, and no outputs are set.
            if (apartments.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No apartments to mix.");
                return;
            }

            // More than 64 apartments cannot fit the 64 fixed pointer slots used for the solver
            // call.
            if (apartments.Count > MAX_APARTMENT_COUNT)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Too many apartments. Currently supporting {MAX_APARTMENT_COUNT} apartments.");
                return;
            }

            // Apartment Mix
            List<string> apartmentMixTypeNames = new List<string>();
            DA.GetDataList(IN_PARAM_APARTMENT_MIX_TYPE_NAMES, apartmentMixTypeNames);

            List<int> apartmentMixTypeCounts = new List<int>();
            DA.GetDataList(IN_PARAM_APARTMENT_MIX_TYPE_COUNTS, apartmentMixTypeCounts);

            // The lists are matched by position, with name i paired with count i. Both empty is
            // allowed here and only rejected below for mix scorings.
            if (apartmentMixTypeNames.Count != apartmentMixTypeCounts.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Apartment Mix Type Names and Counts are parallel lists. They should equal number of values");
                return;
            }

            // Scoring
            int resultScoringValue = 0;
            // Without a scoring value the method returns quietly, adding no message of its own.
            if (!DA.GetData(IN_PARAM_RESULT_SCORING, ref resultScoringValue)) { return; }

            GH_GridhiveResultScoring resultScoring = GH_GridhiveResultScoring.None;
            // IsDefined checks that the integer is one of the enum's declared values, so for
            // example 16 fails when the values run 0 to 15.
            if (Enum.IsDefined(typeof(GH_GridhiveResultScoring), resultScoringValue))
            {
                resultScoring = (GH_GridhiveResultScoring)resultScoringValue;
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Invalid scoring value: {resultScoringValue}");
                return;
            }

            // Every scoring that ranks by apartment mix similarity needs a target mix. The other
            // scorings fall through the switch without these checks.
            switch (resultScoring)
            {
                case GH_GridhiveResultScoring.ApartmentMix:
                case GH_GridhiveResultScoring.LiveableAreaApartmentMix:
                case GH_GridhiveResultScoring.LiveableAreaApartmentMixBubbleArea:
                case GH_GridhiveResultScoring.LiveableAreaBubbleAreaApartmentMix:
                case GH_GridhiveResultScoring.BubbleAreaApartmentMix:
                case GH_GridhiveResultScoring.BubbleAreaApartmentMixLiveableArea:
                case GH_GridhiveResultScoring.BubbleAreaLiveableAreaApartmentMix:
                case GH_GridhiveResultScoring.ApartmentMixBubbleArea:
                case GH_GridhiveResultScoring.ApartmentMixBubbleAreaLiveableArea:
                case GH_GridhiveResultScoring.ApartmentMixLiveableArea:
                case GH_GridhiveResultScoring.ApartmentMixLiveableAreaBubbleArea:
                if (apartmentMixTypeNames.Count == 0 || apartmentMixTypeCounts.Count == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Apartment Mix Type Names and Counts must be nonempty when using Apartment Mix similarity criteria");
                    return;
                }

                foreach (int v in apartmentMixTypeCounts)
                {
                    // Counts are later cast to byte in the mix goal array, so values outside 0 to
                    // 255 are rejected here.
                    if (v < byte.MinValue || v > byte.MaxValue)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Apartment Mix Type Counts must be in range [{byte.MinValue}..{byte.MaxValue}]");
                        return;
                    }
                }
                break;
            }

            // Limit
            int resultLimit = 0;
            if (!DA.GetData(IN_PARAM_RESULT_LIMIT, ref resultLimit)) { return; }

            // The limit becomes max_results as an unsigned value, so zero and negative values are
            // stopped here.
            if (resultLimit < 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Result limit must be at least 1.");
                return;
            }

            // Result Range
            List<int> resultIndices = new List<int>();
            // These indices only choose which cached results to rebuild. They are not part of the
            // cache check, so changing them never triggers a new solve.
            if (!DA.GetDataList(IN_PARAM_RESULT_INDICES, resultIndices)) { return; }

            // Prepare data for Gridhive
            uint mappedTypeCounter = 0;
            // Gives each distinct apartment type a number in order of first appearance. For
            // example, types A, B, A, C become A=0, B=1, C=2, so mappedTypeCounter ends at 3.
            Dictionary<string, uint> typeMap = new Dictionary<string, uint>();
            foreach (GH_GridhiveApartment apartment in apartments)
            {
                if (!typeMap.ContainsKey(apartment.Type))
                {
                    typeMap.Add(apartment.Type, mappedTypeCounter);
                    mappedTypeCounter += 1;
                }
            }

            // Pads the list with default apartments up to 64 so that every index read by the fixed
            // statements below exists. The original count is kept because only that many
            // apartments go to the solver.
            int oldApartmentsSize = apartments.Count;
            for (int i = oldApartmentsSize; i < MAX_APARTMENT_COUNT; i++)
            {
                apartments.Add(new GH_GridhiveApartment());
            }

            // Initializing the timer
            long elapsedRuntime = 0;

            // Solves again when either cache is empty or any input other than the result indices
            // differs from the last run. The apartment list compared here is the padded one, and
            // so is the stored one.
            if (_cachedConnectorMap.Count == 0 || _cachedResultConnectorAssignments.Count == 0 || 
                !grid.Equals(_previousGrid) ||
                !apartments.SequenceEqual(_previousApartments) ||
                !apartmentMixTypeNames.SequenceEqual(_previousApartmentMixTypeNames) ||
                !apartmentMixTypeCounts.SequenceEqual(_previousApartmentMixTypeCounts) ||
                resultScoring != _previousResultScoring ||
                resultLimit != _previousResultLimit)
            {
                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();

                // Previous inputs are stored before solving. If the solve later returns early, the
                // caches have already been cleared, so the empty-cache test forces a new solve on
                // the next run even with the same inputs.
                _previousGrid = grid;
                _previousApartments = apartments;
                _previousApartmentMixTypeNames = apartmentMixTypeNames;
                _previousApartmentMixTypeCounts = apartmentMixTypeCounts;
                _previousResultScoring = resultScoring;
                _previousResultLimit = resultLimit;

                // Old results are discarded before solving, so a failed solve leaves nothing
                // stale.
                _cachedConnectorMap.Clear();
                _cachedResultConnectorAssignments.Clear();

                // Prepare Gridhive params
                GridhiveConfig gridhiveConfig = new GridhiveConfig
                {
                    max_results = (uint)resultLimit,
                    max_connectors = MAX_CONNECTORS,
                    strip_max_connectors = STRIP_MAX_CONNECTORS
                };

                // The ordered criteria list; its order sets which criterion ranks first.
                GridhiveScoringCriterion[] scoringCriteria = MakeScoringCriteria(resultScoring);

                // Mix goal indexed by mapped type number, with one byte per distinct apartment
                // type. Types not named in the mix stay 0. With A=0, B=1, C=2, names [C, A] and
                // counts [3, 5] give [5, 0, 3]. A name listed twice keeps its last count.
                byte[] apartmentMixGoal = new byte[typeMap.Count];
                for (int i = 0; i < apartmentMixTypeNames.Count; i++)
                {
                    string apartmentMixTypeName = apartmentMixTypeNames[i];
                    int apartmentMixTypeCount = apartmentMixTypeCounts[i];

                    uint typeIndex = 0;
                    // A mix name that no apartment carries has no type number, so the run stops
                    // with an error.
                    if (!typeMap.TryGetValue(apartmentMixTypeName, out typeIndex))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Unknown apartment type in 'Apartment Mix Type Names': " + apartmentMixTypeName);
                        return;
                    }

                    apartmentMixGoal[typeIndex] = (byte)apartmentMixTypeCount;
                }

                // Call Gridhive
                GridhiveResultsHandle resultsHandle = new GridhiveResultsHandle();
                // Pins the cell flag array of each of the 64 padded apartments, so the garbage
                // collector cannot move them while their raw pointers are in use by the native
                // call.
                fixed (byte* apt00 = &apartments[0].CellFlags[0],
                    apt01 = &apartments[1].CellFlags[0],
                    apt02 = &apartments[2].CellFlags[0],
                    apt03 = &apartments[3].CellFlags[0],
                    apt04 = &apartments[4].CellFlags[0],
                    apt05 = &apartments[5].CellFlags[0],
                    apt06 = &apartments[6].CellFlags[0],
                    apt07 = &apartments[7].CellFlags[0],
                    apt08 = &apartments[8].CellFlags[0],
                    apt09 = &apartments[9].CellFlags[0],
                    apt10 = &apartments[10].CellFlags[0],
                    apt11 = &apartments[11].CellFlags[0],
                    apt12 = &apartments[12].CellFlags[0],
                    apt13 = &apartments[13].CellFlags[0],
                    apt14 = &apartments[14].CellFlags[0],
                    apt15 = &apartments[15].CellFlags[0],
                    apt16 = &apartments[16].CellFlags[0],
                    apt17 = &apartments[17].CellFlags[0],
                    apt18 = &apartments[18].CellFlags[0],
                    apt19 = &apartments[19].CellFlags[0],
                    apt20 = &apartments[20].CellFlags[0],
                    apt21 = &apartments[21].CellFlags[0],
                    apt22 = &apartments[22].CellFlags[0],
                    apt23 = &apartments[23].CellFlags[0],
                    apt24 = &apartments[24].CellFlags[0],
                    apt25 = &apartments[25].CellFlags[0],
                    apt26 = &apartments[26].CellFlags[0],
                    apt27 = &apartments[27].CellFlags[0],
                    apt28 = &apartments[28].CellFlags[0],
                    apt29 = &apartments[29].CellFlags[0],
                    apt30 = &apartments[30].CellFlags[0],
                    apt31 = &apartments[31].CellFlags[0],
                    apt32 = &apartments[32].CellFlags[0],
                    apt33 = &apartments[33].CellFlags[0],
                    apt34 = &apartments[34].CellFlags[0],
                    apt35 = &apartments[35].CellFlags[0],
                    apt36 = &apartments[36].CellFlags[0],
                    apt37 = &apartments[37].CellFlags[0],
                    apt38 = &apartments[38].CellFlags[0],
                    apt39 = &apartments[39].CellFlags[0],
                    apt40 = &apartments[40].CellFlags[0],
                    apt41 = &apartments[41].CellFlags[0],
                    apt42 = &apartments[42].CellFlags[0],
                    apt43 = &apartments[43].CellFlags[0],
                    apt44 = &apartments[44].CellFlags[0],
                    apt45 = &apartments[45].CellFlags[0],
                    apt46 = &apartments[46].CellFlags[0],
                    apt47 = &apartments[47].CellFlags[0],
                    apt48 = &apartments[48].CellFlags[0],
                    apt49 = &apartments[49].CellFlags[0],
                    apt50 = &apartments[50].CellFlags[0],
                    apt51 = &apartments[51].CellFlags[0],
                    apt52 = &apartments[52].CellFlags[0],
                    apt53 = &apartments[53].CellFlags[0],
                    apt54 = &apartments[54].CellFlags[0],
                    apt55 = &apartments[55].CellFlags[0],
                    apt56 = &apartments[56].CellFlags[0],
                    apt57 = &apartments[57].CellFlags[0],
                    apt58 = &apartments[58].CellFlags[0],
                    apt59 = &apartments[59].CellFlags[0],
                    apt60 = &apartments[60].CellFlags[0],
                    apt61 = &apartments[61].CellFlags[0],
                    apt62 = &apartments[62].CellFlags[0],
                    apt63 = &apartments[63].CellFlags[0])
                {
                    // Collects the 64 pinned pointers into an array so they can be indexed by
                    // apartment position in the loop below.
                    byte*[] mappedApartmentPointers = new byte*[MAX_APARTMENT_COUNT]
                    {
                        apt00, apt01, apt02, apt03, apt04, apt05, apt06, apt07,
                        apt08, apt09, apt10, apt11, apt12, apt13, apt14, apt15,
                        apt16, apt17, apt18, apt19, apt20, apt21, apt22, apt23,
                        apt24, apt25, apt26, apt27, apt28, apt29, apt30, apt31,
                        apt32, apt33, apt34, apt35, apt36, apt37, apt38, apt39,
                        apt40, apt41, apt42, apt43, apt44, apt45, apt46, apt47,
                        apt48, apt49, apt50, apt51, apt52, apt53, apt54, apt55,
                        apt56, apt57, apt58, apt59, apt60, apt61, apt62, apt63,
                    };

                    // Only the first oldApartmentsSize entries are filled; the solver is told that
                    // count, so the padded entries stay default.
                    GridhiveApartment[] mappedApartments = new GridhiveApartment[MAX_APARTMENT_COUNT];
                    for (int i = 0; i < oldApartmentsSize; i++)
                    {
                        uint apartmentTypeMapped = 0;
                        // This lookup always finds the type, because typeMap was built from these
                        // same apartments.
                        typeMap.TryGetValue(apartments[i].Type, out apartmentTypeMapped);

                        mappedApartments[i] = new GridhiveApartment
                        {
                            ty = apartmentTypeMapped,
                            grid_ptr = mappedApartmentPointers[i],
                            grid_width = apartments[i].SizeX,
                            grid_height = apartments[i].SizeY,
                        };
                    }

                    // Pins the solver's apartment descriptors and the grid's cell flags for the
                    // native call.
                    fixed (GridhiveApartment* mappedApt = &mappedApartments[0])
                    fixed (byte* gridCells = &grid.CellFlags[0])
                    {
                        // Chooses the real criteria when there are any, and otherwise the pinned
                        // placeholder with a length of 0, as with the empty scoring constant.
                        GridhiveScoringCriterion[] scoringCriteriaOrDefault = _emptyScoringCriteria;
                        nuint scoringCriteriaOrDefaultLen = 0;
                        if (scoringCriteria.Length > 0)
                        {
                            scoringCriteriaOrDefault = scoringCriteria;
                            scoringCriteriaOrDefaultLen = (nuint)scoringCriteria.Length;
                        }
                        fixed (GridhiveScoringCriterion* scoringCriteriaOrDefaultArray = &(scoringCriteriaOrDefault[0]))
                        {
                            // Same choice for the mix goal: it is empty only when no apartment
                            // types were mapped.
                            byte[] apartmentMixGoalOrDefault = _emptyApartmentMixGoal;
                            nuint apartmentMixGoalOrDefaultLen = 0;
                            if (apartmentMixGoal.Length > 0)
                            {
                                apartmentMixGoalOrDefault = apartmentMixGoal;
                                apartmentMixGoalOrDefaultLen = (nuint)apartmentMixGoal.Length;
                            }
                            fixed (byte* apartmentMixGoalArray = &(apartmentMixGoalOrDefault[0]))
                            {
                                // Runs the solver. The apartment count passed is the real count,
                                // not the padded 64, and results are written into resultsHandle
                                // for the queries that follow.
                                GridhiveStatus status = GridhiveBindings.gridhive(
                                    &resultsHandle,
                                    gridCells,
                                    grid.SizeX,
                                    grid.SizeY,
                                    mappedApt,
                                    (ushort)oldApartmentsSize,
                                    apartmentMixGoalArray,
                                    apartmentMixGoalOrDefaultLen,
                                    scoringCriteriaOrDefaultArray,
                                    scoringCriteriaOrDefaultLen,
                                    &gridhiveConfig);

                                // On failure the status is reported and the method returns,
                                // leaving both caches empty.
                                if (status != GridhiveStatus.Ok)
                                {
                                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Gridhive failed with status: {status}.");
                                    return;
                                }

                                // Both lengths are queried first so the managed arrays below can
                                // be sized to hold what the solver copies out.
                                nuint connectorsLen = GridhiveBindings.gridhive_connectors_len(resultsHandle);
                                nuint resultsLen = GridhiveBindings.gridhive_results_len(resultsHandle);

                                // Allocates one slot per connector, then pins the array so the
                                // solver can write the connectors straight into it.
                                GridhiveConnector[] connectors = new GridhiveConnector[connectorsLen];
                                fixed (GridhiveConnector* connectorsArray = connectors)
                                {
                                    GridhiveBindings.gridhive_connectors(resultsHandle, connectorsArray);
                                }

                                // Matches each solver connector to the first grid pivot with
                                // exactly equal position and direction, and caches that pivot's
                                // plane under the connector's index. A connector with no matching
                                // pivot gets no entry.
                                for (int i = 0; i < connectors.Length; i++)
                                {
                                    GridhiveConnector connector = connectors[i];
                                    foreach (Pivot pivot in grid.Pivots)
                                    {
                                        if(pivot.Connector.position.x == connector.position.x &&
                                           pivot.Connector.position.y == connector.position.y &&
                                           pivot.Connector.direction.x == connector.direction.x &&
                                           pivot.Connector.direction.y == connector.direction.y)
                                        {
                                            // Each connector index is added at most once, because
                                            // the inner loop stops at the first match.
                                            _cachedConnectorMap.Add(i, pivot.Plane);
                                            break;
                                        }
                                    }
                                }

                                // Copies every result's assignments out of the native results
                                // before the handle is destroyed.
                                for (nuint resultIndex = 0; resultIndex < resultsLen; resultIndex++)
                                {
                                    // Each assignment array holds one entry per mapped connector,
                                    // and the solver fills it for this result index.
                                    ushort[] assignments = new ushort[_cachedConnectorMap.Count];
                                    fixed (ushort* assignmentsArray = assignments)
                                    {
                                        GridhiveBindings.gridhive_results_connector_assignments_at(resultsHandle, assignmentsArray, resultIndex);
                                    }

                                    _cachedResultConnectorAssignments.Add(assignments);
                                }
                            }
                        }
                    }
                }

                // Destroy results
                GridhiveBindings.gridhive_destroy(resultsHandle);

                // Metering the runtime
                stopWatch.Stop();
                // Elapsed time covers the solve and the copying of connectors and assignments.
                elapsedRuntime = stopWatch.ElapsedMilliseconds;

                // A blank-level message that reports whether the results were computed fresh.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, $"Gridhive took {elapsedRuntime} ms to compute fresh results.");
            }
            else
            {
                // Reached only when all compared inputs match the last run and both caches hold
                // data.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "Gridhive used cached results.");
            }

            // Builds the output tree fresh on every run, whether or not the cache was hit.
            DataTree<IGH_GeometricGoo> reconstructedApartmentsTree = new DataTree<IGH_GeometricGoo>();
            foreach (int resultIndex in resultIndices)
            {
                // A bad index is reported, and the remaining requested indices are still
                // processed.
                if (resultIndex < 0 || resultIndex >= _cachedResultConnectorAssignments.Count)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Result index {resultIndex} is out of range.");
                    continue;
                }

                // Branch paths are {result; connector}, so result 2 at connector 5 goes to {2;5}.
                GH_Path generalResultPath = new GH_Path(resultIndex);
                for (int i = 0; i < _cachedConnectorMap.Count; i++)
                {
                    GH_Path reconstructedResultPath = generalResultPath.AppendElement(i);

                    // ushort.MaxValue marks a connector with no apartment, so that branch gets no
                    // geometry.
                    ushort apartmentIndex = _cachedResultConnectorAssignments[resultIndex][i];
                    if (apartmentIndex == ushort.MaxValue)
                    {
                        continue;
                    }

                    // Indexes into the current apartment list. On a cache hit this list equals the
                    // stored one under SequenceEqual, so the cached indices still refer to the
                    // same apartments.
                    GH_GridhiveApartment apartment = apartments[apartmentIndex];
                    Plane anchorPlane = _cachedConnectorMap[i];

                    foreach (IGH_GeometricGoo geometry in apartment.AssociatedGeometry)
                    {
                        // Duplicates each geometry and transforms the copy from the apartment's
                        // pivot plane to the connector's plane, leaving the input geometry
                        // untouched.
                        IGH_GeometricGoo transformedGeometry = geometry.DuplicateGeometry();
                        transformedGeometry.Transform(Transform.PlaneToPlane(apartment.PivotPlane, anchorPlane));
                        reconstructedApartmentsTree.Add(transformedGeometry, reconstructedResultPath);
                    }
                }
            }
            
            // Reports the total number of cached results, not the number of indices requested.
            DA.SetData(OUT_PARAM_RESULT_COUNT, _cachedResultConnectorAssignments.Count);
            DA.SetDataTree(OUT_PARAM_RECONSTRUCTED_APARTMENTS, reconstructedApartmentsTree);
        }

        /// <summary>
        /// Turns the combined scoring choice into an ordered list of single criteria, with the
        /// first entry ranking first. For example, LiveableAreaBubbleArea gives [LiveableArea,
        /// BubbleArea].
        /// </summary>
        private GridhiveScoringCriterion[] MakeScoringCriteria(GH_GridhiveResultScoring scoring)
        {
            switch (scoring)
            {
                // No scoring gives an empty list, which the caller replaces with the one-element
                // placeholder and a length of 0.
                case GH_GridhiveResultScoring.None:
                return Array.Empty<GridhiveScoringCriterion>();

                case GH_GridhiveResultScoring.LiveableArea:
                return new GridhiveScoringCriterion[] { GridhiveScoringCriterion.LiveableArea };

                case GH_GridhiveResultScoring.BubbleArea:
                return new GridhiveScoringCriterion[] { GridhiveScoringCriterion.BubbleArea };

                case GH_GridhiveResultScoring.ApartmentMix:
                return new GridhiveScoringCriterion[] { GridhiveScoringCriterion.ApartmentMix };

                case GH_GridhiveResultScoring.LiveableAreaBubbleArea:
                return new GridhiveScoringCriterion[] { GridhiveScoringCriterion.LiveableArea, GridhiveScoringCriterion.BubbleArea };

                case GH_GridhiveResultScoring.LiveableAreaApartmentMix:
                return new GridhiveScoringCriterion[] { GridhiveScoringCriterion.LiveableArea, GridhiveScoringCriterion.ApartmentMix };

                case GH_GridhiveResultScoring.LiveableAreaBubbleAreaApartmentMix:
                return new GridhiveScoringCriterion[] { GridhiveScoringCriterion.LiveableArea, GridhiveScoringCriterion.BubbleArea, GridhiveScoringCriterion.ApartmentMix };

                case GH_GridhiveResultScoring.LiveableAreaApartmentMixBubbleArea:
                return new GridhiveScoringCriterion[] { GridhiveScoringCriterion.LiveableArea, GridhiveScoringCriterion.ApartmentMix, GridhiveScoringCriterion.BubbleArea };

                case GH_GridhiveResultScoring.BubbleAreaLiveableArea:
                return new GridhiveScoringCriterion[] { GridhiveScoringCriterion.BubbleArea, GridhiveScoringCriterion.LiveableArea };

                case GH_GridhiveResultScoring.BubbleAreaApartmentMix:
                return new GridhiveScoringCriterion[] { GridhiveScoringCriterion.BubbleArea, GridhiveScoringCriterion.ApartmentMix };

                case GH_GridhiveResultScoring.BubbleAreaLiveableAreaApartmentMix:
                return new GridhiveScoringCriterion[] { GridhiveScoringCriterion.BubbleArea, GridhiveScoringCriterion.LiveableArea, GridhiveScoringCriterion.ApartmentMix };

                case GH_GridhiveResultScoring.BubbleAreaApartmentMixLiveableArea:
                return new GridhiveScoringCriterion[] { GridhiveScoringCriterion.BubbleArea, GridhiveScoringCriterion.ApartmentMix, GridhiveScoringCriterion.LiveableArea };

                case GH_GridhiveResultScoring.ApartmentMixLiveableArea:
                return new GridhiveScoringCriterion[] { GridhiveScoringCriterion.ApartmentMix, GridhiveScoringCriterion.LiveableArea };

                case GH_GridhiveResultScoring.ApartmentMixBubbleArea:
                return new GridhiveScoringCriterion[] { GridhiveScoringCriterion.ApartmentMix, GridhiveScoringCriterion.BubbleArea };

                case GH_GridhiveResultScoring.ApartmentMixLiveableAreaBubbleArea:
                return new GridhiveScoringCriterion[] { GridhiveScoringCriterion.ApartmentMix, GridhiveScoringCriterion.LiveableArea, GridhiveScoringCriterion.BubbleArea };

                case GH_GridhiveResultScoring.ApartmentMixBubbleAreaLiveableArea:
                return new GridhiveScoringCriterion[] { GridhiveScoringCriterion.ApartmentMix, GridhiveScoringCriterion.BubbleArea, GridhiveScoringCriterion.LiveableArea };

                // Values outside the listed cases also give an empty list.
                default:
                return Array.Empty<GridhiveScoringCriterion>();
            }
        }

        /// <summary>
        /// Which menu items appear depends on whether a license session currently exists.
        /// </summary>
        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            if (!License.HasSession("gridhive"))
            {
                // Requests the key dialog for the next session attempt and then tries to acquire a
                // session. It then expires the whole document so this component solves again with
                // the new license state.
                Menu_AppendItem(menu, "Enter License Key", (_, _) =>
                {
                    License.DisplayProductKeyDialogOnNextAcquireSessionIfNecessary();
                    License.AcquireSession(Config.Company, Config.Title, "gridhive", "gridhive");

                    Instances.ActiveCanvas.Document.ExpireSolution();
                }
                );

                // Opens the product URL through the shell.
                Menu_AppendItem(menu, "Get License Key", (_, _) =>
                {
                    try
                    {
                        // UseShellExecute makes the URL open in the default handler instead of
                        // being run as a program.
                        Process.Start(new ProcessStartInfo(Config.URL.Url) { UseShellExecute = true });
                    }
                    catch
                    {
                        Rhino.UI.Dialogs.ShowMessage($"Error opening URL: {Config.URL.Url}", "Error message");
                    }
                }
                );
            }
            else
            {
                // Asks for confirmation first. Dropping the session and expiring the document
                // makes the next solve fail the license check.
                Menu_AppendItem(menu, "Remove License Key", (_, _) =>
                {
                    DialogResult result = MessageBox.Show(
                        $"Are you sure you want to remove the license key?\nA new valid license key will need to be provided to restore full functionality.",
                        "Remove License Key",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question);

                    if (result == DialogResult.Yes)
                    {
                        License.DropSession("gridhive");

                        Instances.ActiveCanvas.Document.ExpireSolution();

                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "License key removed.");
                    }
                    else
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "License key preserved.");
                    }
                }
                );
            }

            // The license items are added before the standard Grasshopper menu items.
            base.AppendAdditionalMenuItems(menu);
        }
    }
}
