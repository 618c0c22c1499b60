/*
 * Declares the Grasshopper parameter that carries GH_GridhiveApartment values. It sets its name,
 * ribbon placement and icon, declines to prompt for values from Rhino, and forwards viewport
 * preview to the base class helpers.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace Gridhive
{
    public class GH_GridhiveApartmentParameter : GH_PersistentParam<GH_GridhiveApartment>, IGH_PreviewObject
    {
        /// <summary>
        /// The ribbon tab is the company and the title from Config joined by a space, and the
        /// subcategory is Parameters.
        /// </summary>
        public GH_GridhiveApartmentParameter() : base("Welretro Gridhive Apartment", "A", "Welretro Gridhive Apartment.", Config.Company + " " + Config.Title, "Parameters") { }
        public override GH_Exposure Exposure => GH_Exposure.septenary;
        protected override System.Drawing.Bitmap Icon => Properties.IconApt;
        public override Guid ComponentGuid => new Guid("96d6989e-4154-41bf-9d76-020fb8c3576c");
        protected override GH_GetterResult Prompt_Plural(ref List<GH_GridhiveApartment> values)
        {
            values = new List<GH_GridhiveApartment>();
            // Returning cancel after assigning an empty value means picking persistent data from
            // Rhino does nothing.
            return GH_GetterResult.cancel;
        }
        protected override GH_GetterResult Prompt_Singular(ref GH_GridhiveApartment value)
        {
            value = new GH_GridhiveApartment();
            return GH_GetterResult.cancel;
        }

        public bool IsPreviewCapable => true;
        public BoundingBox ClippingBox => Preview_ComputeClippingBox();
        public bool Hidden { get; set; }
        public void DrawViewportWires(IGH_PreviewArgs args) => Preview_DrawWires(args);
        public void DrawViewportMeshes(IGH_PreviewArgs args) => Preview_DrawMeshes(args);
    }
}
