// Stand-in for Grasshopper: only the members that Gridhive calls, and the little a host needs to load,
// feed and solve components. Grasshopper is not rebuilt here: one solution iteration, no wires, no canvas drawing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Rhino.Display;
using Rhino.Geometry;

namespace Grasshopper
{
    public static class Instances
    {
        /// <summary>
        /// In this stub it starts as a canvas holding an empty document and can be replaced,
        /// whereas Grasshopper's active canvas is null while no canvas is open.
        /// </summary>
        public static GH_Canvas ActiveCanvas { get; set; } = new GH_Canvas();
    }

    public class DataTree<T> : IGH_DataTree
    {
        private readonly Dictionary<GH_Path, List<T>> _branches = new Dictionary<GH_Path, List<T>>();

        public List<GH_Path> Paths { get; } = new List<GH_Path>();

        public void Add(T data, GH_Path path)
        {
            if (!_branches.TryGetValue(path, out var branch))
            {
                _branches.Add(path, branch = new List<T>());
                Paths.Add(path);
            }
            branch.Add(data);
        }

        public List<T> Branch(GH_Path path) => _branches.TryGetValue(path, out var branch) ? branch : null;
    }
}

namespace Grasshopper.GUI.Canvas
{
    public class GH_Canvas
    {
        public GH_Document Document { get; set; } = new GH_Document();
    }
}

namespace Grasshopper.Kernel
{
    public enum GH_Exposure { primary = 2, septenary = 128 }
    public enum GH_ParamAccess { item, list, tree }
    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }
    public enum GH_GetterResult { success, cancel }

    public class GH_Document
    {
        public List<GH_DocumentObject> Objects { get; } = new List<GH_DocumentObject>();

        /// <summary>
        /// The update flag is ignored here, and the object is only appended to the list.
        /// </summary>
        public void AddObject(GH_DocumentObject obj, bool update) => Objects.Add(obj);

        // Solves every component again, at once.
        public void NewSolution(bool expireAllObjects)
        {
            // In this stub components solve once each, in the order they were added, whatever
            // expireAllObjects says, whereas Grasshopper orders the solution by the wires between
            // objects.
            foreach (var component in Objects.OfType<GH_Component>())
                component.ComputeData();
        }

        public void ExpireSolution() => NewSolution(true);
    }

    public abstract class GH_DocumentObject
    {
        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory;
        }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;
        public Bitmap Icon_24x24 => Icon;
        public abstract Guid ComponentGuid { get; }

        public virtual void AppendAdditionalMenuItems(ToolStripDropDown menu) { }

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click)
        {
            var item = new ToolStripMenuItem(text, null, click);
            menu.Items.Add(item);
            return item;
        }
    }

    public interface IGH_PreviewObject
    {
        bool Hidden { get; set; }
        bool IsPreviewCapable { get; }
        BoundingBox ClippingBox { get; }
        void DrawViewportWires(IGH_PreviewArgs args);
        void DrawViewportMeshes(IGH_PreviewArgs args);
    }

    public interface IGH_PreviewArgs
    {
        DisplayPipeline Display { get; }
        Color WireColour { get; }
        DisplayMaterial ShadeMaterial { get; }
    }

    // What a viewport hands to the previews.
    public class GH_PreviewArgs : IGH_PreviewArgs
    {
        public DisplayPipeline Display { get; } = new DisplayPipeline();
        public Color WireColour { get; set; } = Color.DarkRed;
        public DisplayMaterial ShadeMaterial { get; set; } = new DisplayMaterial(Color.DarkRed);
    }

    public interface IGH_PreviewData
    {
        BoundingBox ClippingBox { get; }
        void DrawViewportWires(GH_PreviewWireArgs args);
        void DrawViewportMeshes(GH_PreviewMeshArgs args);
    }

    public class GH_PreviewWireArgs
    {
        public GH_PreviewWireArgs(DisplayPipeline pipeline, Color colour, int thickness) { Pipeline = pipeline; Color = colour; Thickness = thickness; }
        public DisplayPipeline Pipeline { get; }
        public Color Color { get; }
        public int Thickness { get; }
    }

    public class GH_PreviewMeshArgs
    {
        public GH_PreviewMeshArgs(DisplayPipeline pipeline, DisplayMaterial material) { Pipeline = pipeline; Material = material; }
        public DisplayPipeline Pipeline { get; }
        public DisplayMaterial Material { get; }
    }

    public interface IGH_Param
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        List<object> VolatileData { get; }
        IGH_DataTree VolatileTree { get; set; }
    }

    public abstract class GH_Param : GH_DocumentObject, IGH_Param
    {
        protected GH_Param(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public List<object> VolatileData { get; } = new List<object>();
        public IGH_DataTree VolatileTree { get; set; }
        public override Guid ComponentGuid => GetType().GUID;

        protected BoundingBox Preview_ComputeClippingBox() => Preview.ClippingBox(VolatileData);
        protected void Preview_DrawWires(IGH_PreviewArgs args) => Preview.DrawWires(VolatileData, args);
        protected void Preview_DrawMeshes(IGH_PreviewArgs args) => Preview.DrawMeshes(VolatileData, args);
    }

    // Previews the IGH_PreviewData among a parameter's or a component's data.
    internal static class Preview
    {
        public static BoundingBox ClippingBox(IEnumerable<object> data)
        {
            var box = BoundingBox.Empty;
            foreach (var item in data.OfType<IGH_PreviewData>())
                box.Union(item.ClippingBox);
            return box;
        }

        public static void DrawWires(IEnumerable<object> data, IGH_PreviewArgs args)
        {
            foreach (var item in data.OfType<IGH_PreviewData>())
                item.DrawViewportWires(new GH_PreviewWireArgs(args.Display, args.WireColour, 1));
        }

        public static void DrawMeshes(IEnumerable<object> data, IGH_PreviewArgs args)
        {
            foreach (var item in data.OfType<IGH_PreviewData>())
                item.DrawViewportMeshes(new GH_PreviewMeshArgs(args.Display, args.ShadeMaterial));
        }
    }

    public abstract class GH_PersistentParam<T> : GH_Param where T : class, Types.IGH_Goo
    {
        protected GH_PersistentParam(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        protected abstract GH_GetterResult Prompt_Singular(ref T value);
        protected abstract GH_GetterResult Prompt_Plural(ref List<T> values);
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool SetData(int paramIndex, object data);
        bool SetDataList(int paramIndex, IEnumerable data);
        bool SetDataTree(int paramIndex, IGH_DataTree tree);
    }

    // One iteration over a component's inputs: an item input gives its first item.
    public class GH_StructureIterator : IGH_DataAccess
    {
        private readonly GH_Component _component;

        public GH_StructureIterator(GH_Component component) { _component = component; }

        /// <summary>
        /// This stub returns only an item that already is a T and otherwise fails. Grasshopper
        /// instead tries to convert between goo and plain types, such as an integer into a double.
        /// </summary>
        public bool GetData<T>(int index, ref T destination)
        {
            var data = _component.Params.Input[index].VolatileData;
            if (data.Count == 0 || !(data[0] is T value)) return false;
            destination = value;
            return true;
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            var data = _component.Params.Input[index].VolatileData;
            // In this stub, items that are not a T become default(T) in the list instead of being
            // converted, and the call reports success whenever the input holds anything.
            list.AddRange(data.Select(item => item is T value ? value : default));
            return data.Count > 0;
        }

        public bool SetData(int paramIndex, object data)
        {
            _component.Params.Output[paramIndex].VolatileData.Add(data);
            return true;
        }

        public bool SetDataList(int paramIndex, IEnumerable data)
        {
            _component.Params.Output[paramIndex].VolatileData.AddRange(data.Cast<object>());
            return true;
        }

        public bool SetDataTree(int paramIndex, IGH_DataTree tree)
        {
            _component.Params.Output[paramIndex].VolatileTree = tree;
            return true;
        }
    }

    public class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
    }

    public abstract class GH_Component : GH_DocumentObject, IGH_PreviewObject
    {
        private readonly List<(GH_RuntimeMessageLevel Level, string Text)> _messages = new List<(GH_RuntimeMessageLevel, string)>();

        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            RegisterInputParams(new GH_InputParamManager(Params.Input));
            RegisterOutputParams(new GH_OutputParamManager(Params.Output));
        }

        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();
        public string Message { get; set; }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) => _messages.Add((level, text));

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) => _messages.Where(m => m.Level == level).Select(m => m.Text).ToList();

        public virtual void CollectData() { }

        // Clears the outputs and messages.
        public void ClearData()
        {
            _messages.Clear();
            foreach (var output in Params.Output)
            {
                output.VolatileData.Clear();
                output.VolatileTree = null;
            }
        }

        // Clears, collects, and solves unless a required input holds nothing.
        public void ComputeData()
        {
            ClearData();
            CollectData();
            var empty = Params.Input.Where(p => !p.Optional && p.VolatileData.Count == 0).ToList();
            foreach (var input in empty)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {input.NickName} failed to collect data");
            if (empty.Count == 0)
                SolveInstance(new GH_StructureIterator(this));
        }

        public bool Hidden { get; set; }
        public virtual bool IsPreviewCapable => true;

        private IEnumerable<object> OutputData => Params.Output.SelectMany(p => p.VolatileData);
        public virtual BoundingBox ClippingBox => Preview.ClippingBox(OutputData);
        public virtual void DrawViewportWires(IGH_PreviewArgs args) => Preview.DrawWires(OutputData, args);
        public virtual void DrawViewportMeshes(IGH_PreviewArgs args) => Preview.DrawMeshes(OutputData, args);

        public class GH_InputParamManager
        {
            private readonly List<IGH_Param> _params;

            internal GH_InputParamManager(List<IGH_Param> parameters) { _params = parameters; }

            public IGH_Param this[int index] => _params[index];

            public int AddParameter(IGH_Param parameter, string name, string nickname, string description, GH_ParamAccess access)
            {
                parameter.Name = name;
                parameter.NickName = nickname;
                parameter.Description = description;
                parameter.Access = access;
                _params.Add(parameter);
                return _params.Count - 1;
            }

            private int Add(GH_Param parameter, string name, string nickname, string description, GH_ParamAccess access, IEnumerable defaults)
            {
                // In this stub, defaults go straight into the volatile data. ComputeData never
                // clears that data, so the defaults stay until something replaces them. In
                // Grasshopper, defaults live in persistent data.
                parameter.VolatileData.AddRange(defaults.Cast<object>());
                return AddParameter(parameter, name, nickname, description, access);
            }

            /// <summary>
            /// This parameter accepts any object and casts nothing, so in this stub a wrong type
            /// only shows when GetData fails. The typed parameters of Grasshopper convert or reject
            /// values on input.
            /// </summary>
            private static GH_Param Data(string type) => new Param_GenericObject(type);

            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access, Plane @default) =>
                Add(Data("Plane"), name, nickname, description, access, new[] { @default });
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                Add(new Param_Integer(), name, nickname, description, access, new int[0]);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default) =>
                Add(new Param_Integer(), name, nickname, description, access, new[] { @default });
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, IEnumerable<int> @default) =>
                Add(new Param_Integer(), name, nickname, description, access, @default);
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access, Vector3d @default) =>
                Add(Data("Vector"), name, nickname, description, access, new[] { @default });
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) =>
                Add(Data("Boolean"), name, nickname, description, access, new[] { @default });
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(Data("Curve"), name, nickname, description, access);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(Data("Point"), name, nickname, description, access);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(Data("Text"), name, nickname, description, access);
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(Data("Geometry"), name, nickname, description, access);
        }

        public class GH_OutputParamManager : GH_InputParamManager
        {
            internal GH_OutputParamManager(List<IGH_Param> parameters) : base(parameters) { }
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Integer : GH_Param
    {
        public Param_Integer() : base("Integer", "Int", "Integer", "Params", "Primitive") { }

        public Dictionary<string, int> NamedValues { get; } = new Dictionary<string, int>();

        public void AddNamedValue(string name, int value) => NamedValues.Add(name, value);
    }

    // The plain parameter that stands for Grasshopper's typed ones (plane, vector, curve, text...).
    internal class Param_GenericObject : GH_Param
    {
        public Param_GenericObject(string type) : base(type, type, type, "Params", "Primitive") { }
    }
}

namespace Grasshopper.Kernel.Data
{
    public interface IGH_DataTree { }

    public class GH_Path
    {
        private readonly int[] _indices;

        public GH_Path(params int[] indices) { _indices = indices; }

        public GH_Path AppendElement(int element) => new GH_Path(_indices.Concat(new[] { element }).ToArray());

        public override bool Equals(object obj) => obj is GH_Path other && _indices.SequenceEqual(other._indices);
        public override int GetHashCode() => _indices.Aggregate(17, (hash, i) => hash * 31 + i);
        public override string ToString() => "{" + string.Join(";", _indices) + "}";
    }
}

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        bool IsValid { get; }
        string TypeName { get; }
        string TypeDescription { get; }
        IGH_Goo Duplicate();
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected T m_value;

        protected GH_Goo() { }
        protected GH_Goo(T value) { m_value = value; }

        public virtual T Value { get => m_value; set => m_value = value; }
        public abstract bool IsValid { get; }
        public abstract string TypeName { get; }
        public abstract string TypeDescription { get; }
        public abstract IGH_Goo Duplicate();
        public abstract override string ToString();
    }

    public interface IGH_GeometricGoo : IGH_Goo
    {
        IGH_GeometricGoo DuplicateGeometry();
        IGH_GeometricGoo Transform(Transform xform);
    }

    // The goo Grasshopper wraps a curve in; Transform changes it in place.
    public class GH_Curve : GH_Goo<Curve>, IGH_GeometricGoo
    {
        public GH_Curve(Curve curve) : base(curve) { }

        public override bool IsValid => m_value != null;
        public override string TypeName => "Curve";
        public override string TypeDescription => "Contains a collection of generic curves";
        public override IGH_Goo Duplicate() => DuplicateGeometry();
        public override string ToString() => "Curve";
        public IGH_GeometricGoo DuplicateGeometry() => new GH_Curve(m_value?.DuplicateCurve());

        public IGH_GeometricGoo Transform(Transform xform)
        {
            m_value?.Transform(xform);
            return this;
        }
    }
}

namespace RhinoLicenseLibrary
{
    // Stand-in for the licence library. It stands for a licence server, so it always refuses:
    // no key, setting, variable, file or date makes it pass.
    public static class License
    {
        public static bool AcquireSession(string company, string product, string productKey, string session) => false;
        public static bool HasSession(string session) => false;
        public static void DropSession(string session) { }
        public static void DisplayProductKeyDialogOnNextAcquireSessionIfNecessary() { }
    }
}
