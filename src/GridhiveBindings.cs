/*
 * Implements the Gridhive solver in managed code behind C-style entry points. gridhive reads a
 * grid of cell flag bytes and apartment templates, turns each door bit in the grid into a
 * connector, works out which cells each apartment would cover at each connector, and enumerates by
 * depth-first search the assignments to which no further apartment can be added. With scoring
 * criteria it keeps the best max_results, otherwise the first ones found. Callers read the counts
 * through the handle, copy connectors and assignments into buffers they allocate, and must then
 * call gridhive_destroy to free the handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Gridhive
{
    public struct IVec2
    {
        public int x;
        public int y;
    }

    public struct GridhiveConnector
    {
        public IVec2 position;
        public IVec2 direction;
    }

    /// <summary>
    /// ty is the apartment's type number, counted by the apartment-mix score. grid_ptr must point
    /// at grid_width * grid_height row-major flag bytes for as long as gridhive runs, because it
    /// reads them in place.
    /// </summary>
    public unsafe struct GridhiveApartment
    {
        public uint ty;
        public byte* grid_ptr;
        public ushort grid_width;
        public ushort grid_height;
    }

    public struct GridhiveConfig
    {
        public uint max_results;
        public ushort max_connectors;
        public ushort strip_max_connectors;
    }

    public enum GridhiveScoringCriterion
    {
        LiveableArea,
        BubbleArea,
        ApartmentMix,
    }

    public enum GridhiveStatus
    {
        Ok,
        TooManyConnectors,
    }

    // Opaque handle: GCHandle.ToIntPtr of a GridhiveResults.
    public struct GridhiveResultsHandle
    {
        public IntPtr ptr;
    }

    public static unsafe class GridhiveBindings
    {
        /// <summary>
        /// Bit 1 marks an apartment cell, bit 2 a core cell, and bits 4 to 32 a door on one side.
        /// For index k, the opposite side is k ^ 1, so 0 and 1 are paired, and so are 2 and 3.
        /// </summary>
        const byte APARTMENT = 1, CORE = 2;
        // attach flags and directions, in order +x, -x, +y, -y
        static readonly byte[] attach = { 4, 8, 16, 32 };
        static readonly int[] dir_x = { 1, -1, 0, 0 };
        static readonly int[] dir_y = { 0, 0, 1, -1 };
        /// <summary>
        /// Marks a connector left empty in an assignment. apartments_len is a ushort, so an
        /// apartment index is always below this value.
        /// </summary>
        const ushort NONE = 0xFFFF;

        public static byte gridhive_cell_flags__apartment() => APARTMENT;
        public static byte gridhive_cell_flags__core() => CORE;
        public static byte gridhive_cell_flags__attach_pos_x() => attach[0];
        public static byte gridhive_cell_flags__attach_neg_x() => attach[1];
        public static byte gridhive_cell_flags__attach_pos_y() => attach[2];
        public static byte gridhive_cell_flags__attach_neg_y() => attach[3];

        sealed class GridhiveResults
        {
            public GridhiveConnector[] connectors;
            public List<ushort[]> results;
        }

        sealed class Result
        {
            public ushort[] assignments;
            /// <summary>
            /// seq is the order in which a result was found, and trim uses it to break ties so that
            /// equally scored results keep that order.
            /// </summary>
            public long[] scores; // smaller is better
            public long seq;
        }

        /// <summary>
        /// Writes *results only when it returns Ok. With TooManyConnectors, no handle is made and
        /// there is nothing to destroy. grid_ptr must cover grid_width * grid_height bytes, and the
        /// other pointers must cover their stated lengths.
        /// </summary>
        public static GridhiveStatus gridhive(
            GridhiveResultsHandle* results,
            byte* grid_ptr,
            ushort grid_width,
            ushort grid_height,
            GridhiveApartment* apartments_ptr,
            ushort apartments_len,
            byte* apartment_mix_goal_ptr,
            nuint apartment_mix_goal_len,
            GridhiveScoringCriterion* scoring_criteria_ptr,
            nuint scoring_criteria_len,
            GridhiveConfig* config)
        {
            int w = grid_width, h = grid_height;

            // connectors, row by row
            var connectors = new List<GridhiveConnector>();
            var conn_dir = new List<int>();
            int apartment_cells = 0;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // A cell gives one connector for each door bit it has, so a cell with two door
                    // bits gives two connectors. Connectors are ordered by row, then column, then
                    // side index, and that order is the index in every assignment array.
                    byte f = grid_ptr[y * w + x];
                    if ((f & APARTMENT) != 0) apartment_cells++;
                    for (int k = 0; k < 4; k++)
                        if ((f & attach[k]) != 0)
                        {
                            connectors.Add(new GridhiveConnector
                            {
                                position = new IVec2 { x = x, y = y },
                                direction = new IVec2 { x = dir_x[k], y = dir_y[k] },
                            });
                            conn_dir.Add(k);
                        }
                }
            if (connectors.Count > config->max_connectors) return GridhiveStatus.TooManyConnectors;

            // static placements: place[c][a] = covered grid cells, or null if it can't fit
            int n = connectors.Count, na = apartments_len;
            var place = new int[n][][];
            for (int c = 0; c < n; c++) place[c] = new int[na][];
            for (int a = 0; a < na; a++)
            {
                GridhiveApartment apt = apartments_ptr[a];
                int aw = apt.grid_width, ah = apt.grid_height;
                int door = -1, door_k = -1;
                // An apartment's door is the first cell in row-major order with any door bit,
                // taking its first such side; any other door bits on the template are ignored. A
                // template with no door is never placed, because its place entries stay null.
                for (int i = 0; i < aw * ah && door < 0; i++)
                    for (int k = 0; k < 4; k++)
                        if ((apt.grid_ptr[i] & attach[k]) != 0) { door = i; door_k = k; break; }
                if (door < 0) continue;
                int door_x = door % aw, door_y = door / aw;
                for (int c = 0; c < n; c++)
                {
                    int k = conn_dir[c];
                    // The door must face the connector: a connector on the +x side (k = 0) takes
                    // only a door on the -x side (k = 1).
                    if (door_k != (k ^ 1)) continue;
                    // The door cell lands on the grid cell next to the connector. For a connector
                    // at (2, 0) facing +y and a door at template cell (0, 0), ox = 2 + 0 - 0 = 2
                    // and oy = 0 + 1 - 0 = 1, so the door cell covers grid cell (2, 1).
                    int ox = connectors[c].position.x + dir_x[k] - door_x;
                    int oy = connectors[c].position.y + dir_y[k] - door_y;
                    var cells = new List<int>();
                    bool ok = true;
                    for (int ay = 0; ay < ah && ok; ay++)
                        for (int ax = 0; ax < aw; ax++)
                        {
                            // Only template cells flagged as apartment are placed, so other
                            // template cells may lie outside the grid. The placement fails if a
                            // covered cell is out of bounds, lacks the apartment flag or has the
                            // core flag.
                            if ((apt.grid_ptr[ay * aw + ax] & APARTMENT) == 0) continue;
                            int gx = ax + ox, gy = ay + oy;
                            if (gx < 0 || gy < 0 || gx >= w || gy >= h) { ok = false; break; }
                            byte f = grid_ptr[gy * w + gx];
                            if ((f & APARTMENT) == 0 || (f & CORE) != 0) { ok = false; break; }
                            cells.Add(gy * w + gx);
                        }
                    if (ok) place[c][a] = cells.ToArray();
                }
            }

            // lone[c][a]: apartment a fits at connector c and no placement at a later connector covers any of its cells
            var lone = new bool[n][];
            var later = new bool[w * h];
            // Runs backwards so that, at connector c, later holds every cell that any placement at
            // a connector after c could cover. A lone placement cannot be blocked by any later
            // choice.
            for (int c = n - 1; c >= 0; c--)
            {
                lone[c] = new bool[na];
                for (int a = 0; a < na; a++)
                    if (place[c][a] != null) lone[c][a] = !Array.Exists(place[c][a], i => later[i]);
                for (int a = 0; a < na; a++)
                    if (place[c][a] != null) foreach (int i in place[c][a]) later[i] = true;
            }

            var s = new Search
            {
                place = place,
                lone = lone,
                na = na,
                covered = new bool[w * h],
                assignments = new ushort[n],
                criteria = new GridhiveScoringCriterion[(int)scoring_criteria_len],
                goal = new byte[(int)apartment_mix_goal_len],
                tys = new uint[na],
                apartment_cells = apartment_cells,
                max = config->max_results,
            };
            for (int i = 0; i < s.criteria.Length; i++) s.criteria[i] = scoring_criteria_ptr[i];
            for (int i = 0; i < s.goal.Length; i++) s.goal[i] = apartment_mix_goal_ptr[i];
            for (int a = 0; a < na; a++) s.tys[a] = apartments_ptr[a].ty;
            // kept may grow to this size before being sorted and cut back, so sorting happens
            // rarely. For example, max 10 gives a limit of 1024, and max 1000 gives 2000.
            s.limit = Math.Max(2L * s.max, 1024);
            // With max_results of 0, dfs returns at once and no results are kept.
            s.done = s.max == 0;
            s.dfs(0);
            // With criteria, this sorts kept and cuts it to max. Without criteria it leaves kept
            // unchanged, in the order found.
            s.trim();

            var res = new GridhiveResults { connectors = connectors.ToArray(), results = new List<ushort[]>() };
            foreach (Result r in s.kept) res.results.Add(r.assignments);
            *results = new GridhiveResultsHandle { ptr = GCHandle.ToIntPtr(GCHandle.Alloc(res)) };
            return GridhiveStatus.Ok;
        }

        sealed class Search
        {
            public int[][][] place;
            public bool[][] lone;
            public int na, apartment_cells, area;
            public bool[] covered;
            public ushort[] assignments;
            public GridhiveScoringCriterion[] criteria;
            public byte[] goal;
            public uint[] tys;
            public uint max;
            public long limit, seq;
            public bool done;
            public List<Result> kept = new List<Result>();
            Result worst;
            long[] scores;

            bool free(int[] cells)
            {
                foreach (int i in cells) if (covered[i]) return false;
                return true;
            }

            void set(int[] cells, bool v)
            {
                foreach (int i in cells) covered[i] = v;
                area += v ? cells.Length : -cells.Length;
            }

            // depth-first over connectors: apartments in index order, then none
            public void dfs(int c)
            {
                if (done) return;
                if (c == place.Length) { leaf(); return; }
                for (int a = 0; a < na; a++)
                {
                    int[] p = place[c][a];
                    if (p == null || !free(p)) continue;
                    set(p, true);
                    assignments[c] = (ushort)a;
                    dfs(c + 1);
                    set(p, false);
                    // done is set only when max results are kept without criteria, so the whole
                    // search stops here.
                    if (done) return;
                }
                // leave c empty only while each apartment that fits there now could still be blocked later
                for (int a = 0; a < na; a++)
                    if (lone[c][a] && free(place[c][a])) return;
                assignments[c] = NONE;
                dfs(c + 1);
            }

            void leaf()
            {
                // maximal only: no empty connector could still take an apartment
                for (int c = 0; c < place.Length; c++)
                    if (assignments[c] == NONE)
                        for (int a = 0; a < na; a++)
                            if (place[c][a] != null && free(place[c][a])) return;

                // Without criteria, the first max complete assignments in search order are the
                // results.
                if (criteria.Length == 0)
                {
                    kept.Add(new Result { assignments = (ushort[])assignments.Clone(), seq = seq++ });
                    if (kept.Count >= max) done = true;
                    return;
                }
                if (scores == null) scores = new long[criteria.Length];
                for (int k = 0; k < criteria.Length; k++)
                    switch (criteria[k])
                    {
                        // LiveableArea scores more covered cells as better. BubbleArea counts
                        // apartment cells left uncovered, so 10 apartment cells with 8 covered
                        // scores 2. ApartmentMix scores the distance from the goal.
                        case GridhiveScoringCriterion.LiveableArea: scores[k] = -area; break;
                        case GridhiveScoringCriterion.BubbleArea: scores[k] = apartment_cells - area; break;
                        case GridhiveScoringCriterion.ApartmentMix: scores[k] = mix(); break;
                    }
                // once max results are kept, one that scores no better than the worst kept is not stored
                if (worst != null && compare(scores, worst.scores) >= 0) return;
                kept.Add(new Result { assignments = (ushort[])assignments.Clone(), scores = scores, seq = seq++ });
                // The stored result now owns this array, so the next leaf allocates a new one. A
                // result rejected above leaves its array to be reused.
                scores = null;
                // && binds tighter than ||. After a trim, kept holds max results whether it got
                // here by exceeding limit (limit is at least 2 * max) or by first reaching max, so
                // kept[max - 1] exists and is the worst kept.
                if (kept.Count > limit || kept.Count == max && worst == null)
                {
                    trim();
                    worst = kept[(int)max - 1];
                }
            }

            /// <summary>
            /// Compares scores lexicographically, so earlier criteria take priority over later
            /// ones.
            /// </summary>
            static int compare(long[] p, long[] q)
            {
                for (int k = 0; k < p.Length; k++)
                    if (p[k] != q[k]) return p[k].CompareTo(q[k]);
                return 0;
            }

            /// <summary>
            /// Sums |count - goal[t]| over each type t that has a goal, then adds the count of
            /// placed apartments whose type has no goal. With goal {2, 1} and placed types 0, 0, 0,
            /// 5, the result is |3 - 2| + |0 - 1| + 1 = 3.
            /// </summary>
            long mix()
            {
                var count = new Dictionary<uint, int>();
                foreach (ushort a in assignments)
                    if (a != NONE)
                    {
                        count.TryGetValue(tys[a], out int v);
                        count[tys[a]] = v + 1;
                    }
                long m = 0;
                for (int t = 0; t < goal.Length; t++)
                {
                    count.TryGetValue((uint)t, out int v);
                    m += Math.Abs(v - goal[t]);
                }
                foreach (var kv in count)
                    if (kv.Key >= (uint)goal.Length) m += kv.Value;
                return m;
            }

            // stable sort by scores, keep the best max
            public void trim()
            {
                // Without criteria, results have no scores to sort by.
                if (criteria.Length == 0) return;
                kept.Sort((p, q) =>
                {
                    int d = compare(p.scores, q.scores);
                    return d != 0 ? d : p.seq.CompareTo(q.seq);
                });
                if (kept.Count > max) kept.RemoveRange((int)max, kept.Count - (int)max);
            }
        }

        /// <summary>
        /// Valid only for a handle from a successful gridhive call and before gridhive_destroy.
        /// </summary>
        static GridhiveResults get(GridhiveResultsHandle results) => (GridhiveResults)GCHandle.FromIntPtr(results.ptr).Target;

        public static nuint gridhive_connectors_len(GridhiveResultsHandle results) => (nuint)get(results).connectors.Length;

        public static nuint gridhive_results_len(GridhiveResultsHandle results) => (nuint)get(results).results.Count;

        /// <summary>
        /// connectors_ptr must hold gridhive_connectors_len entries.
        /// </summary>
        public static void gridhive_connectors(GridhiveResultsHandle results, GridhiveConnector* connectors_ptr)
        {
            GridhiveConnector[] connectors = get(results).connectors;
            for (int i = 0; i < connectors.Length; i++) connectors_ptr[i] = connectors[i];
        }

        /// <summary>
        /// index must be below gridhive_results_len, and assignments_ptr must hold one ushort per
        /// connector, with 0xFFFF for an empty connector.
        /// </summary>
        public static void gridhive_results_connector_assignments_at(GridhiveResultsHandle results, ushort* assignments_ptr, nuint index)
        {
            ushort[] assignments = get(results).results[(int)index];
            for (int i = 0; i < assignments.Length; i++) assignments_ptr[i] = assignments[i];
        }

        public static void gridhive_destroy(GridhiveResultsHandle results) => GCHandle.FromIntPtr(results.ptr).Free();
    }
}
