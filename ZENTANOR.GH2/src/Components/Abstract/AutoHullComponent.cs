using Grasshopper2.Components;
using Grasshopper2.UI;
using GrasshopperIO;
using ZENTANOR.GH2.Methods;

namespace ZENTANOR.GH2.Components.Abstract;

/// <summary>
/// Base class for Grasshopper components that automatically generate ZENTANOR hulls using a transport backend.
/// </summary>
public abstract class AutoHullComponent : Component
{
    /// <summary>
    /// Created with the component, so both constructors have a store before any read or write
    /// touches it.
    /// </summary>
    internal AutoHullStore HullStore { get; } = new();

    protected AutoHullComponent(Nomen nomen)
        : base(nomen)
    {
    }

    protected AutoHullComponent(IReader reader)
        : base(reader)
    {
        // The hull data is read after the base fields, matching the order Store writes them, so
        // saved files load back in step.
        this.HullStore.Read(reader);
    }

    public override void Store(IWriter writer)
    {
        base.Store(writer);
        this.HullStore.Store(writer);
    }
}
