/*
 * Base class for Grasshopper components that keep an AutoHullStore alongside their own state. The
 * store is saved and loaded together with the component whenever the document is written or read.
 */
using GH_IO.Serialization;
using Grasshopper.Kernel;
using ZENTANOR.GH.Methods;

namespace ZENTANOR.GH.Components.Abstract
{
    public abstract class AutoHullComponent : GH_Component
    {
        internal AutoHullStore HullStore { get; } = new AutoHullStore();

        protected AutoHullComponent(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        public override bool Write(GH_IWriter writer)
        {
            // The store is written before the base component state, and Read restores it in the
            // same order.
            HullStore.Write(writer);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            HullStore.Read(reader);
            return base.Read(reader);
        }
    }
}
