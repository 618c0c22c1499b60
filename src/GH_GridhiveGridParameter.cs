/*
 * Declares the Grasshopper parameter for GH_GridhiveGrid values, which matches the apartment
 * parameter except for its names, icon and GUID. Prompting for data is declined, and preview
 * drawing is delegated to the base class.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace Gridhive
{
    public class GH_GridhiveGridParameter : GH_PersistentParam<GH_GridhiveGrid>, IGH_PreviewObject
    {
        public GH_GridhiveGridParameter() : base("Welretro Gridhive Grid", "G", "Welretro Gridhive Grid.", Config.Company + " " + Config.Title, "Parameters") { }
        public override GH_Exposure Exposure => GH_Exposure.septenary;
        protected override System.Drawing.Bitmap Icon => Properties.IconGrd;
        /// <summary>
        /// Saved Grasshopper files refer to the parameter by this GUID, so changing it would leave
        /// existing definitions unable to find it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("60bc8e18-b617-482c-925f-38dd38519d6d");
        protected override GH_GetterResult Prompt_Plural(ref List<GH_GridhiveGrid> values)
        {
            values = new List<GH_GridhiveGrid>();
            return GH_GetterResult.cancel;
        }
        protected override GH_GetterResult Prompt_Singular(ref GH_GridhiveGrid value)
        {
            value = new GH_GridhiveGrid();
            return GH_GetterResult.cancel;
        }

        public bool IsPreviewCapable => true;
        public BoundingBox ClippingBox => Preview_ComputeClippingBox();
        /// <summary>
        /// Plain auto-property that Grasshopper reads to decide whether to draw this parameter's
        /// preview.
        /// </summary>
        public bool Hidden { get; set; }
        public void DrawViewportWires(IGH_PreviewArgs args) => Preview_DrawWires(args);
        public void DrawViewportMeshes(IGH_PreviewArgs args) => Preview_DrawMeshes(args);
    }
}
