/*
 * Describes this plugin assembly to Grasshopper by giving its name, icon, description, fixed
 * identifier and author details, and starts loading the stored configuration when Grasshopper
 * creates the object.
 */
using System;
using System.Text.Json;

using Grasshopper.Kernel;

using ZENTANOR.Core.Classes;
using ZENTANOR.GH.Static;

namespace ZENTANOR.GH
{
    public class PRCGH_Info : GH_AssemblyInfo
    {
        public PRCGH_Info()
        {
            // The returned task is not awaited, so loading may still be running after the
            // constructor returns.
            Configuration.GetConfiguration();
        }
        public override string Name => "ZENTANOR.GH";
        public override System.Drawing.Bitmap Icon => Properties.Resources.kukaprc_core;
        public override string Description => "Parametric Robot Control for Grasshopper";
        public override Guid Id => new Guid("a2117b69-070d-4903-b316-20080775d2e8");
        public override string AuthorName => "Example Author | Example Studio";
        public override string AuthorContact => "author@studio.example";
    }
}
