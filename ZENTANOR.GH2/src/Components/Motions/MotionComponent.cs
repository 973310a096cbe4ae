using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using GrasshopperIO;
using ZENTANOR.GH2.Static;

namespace ZENTANOR.GH2.Components.Motions;

/// <summary>A foundational aspect of a ZENTANOR and Robot process. All components which produce a final, singular motion that is to be
/// processed by the robot controller must utilize the <see cref="MotionComponent"/> in order to have the correct context for exceptions.</summary>
public abstract class MotionComponent : Grasshopper2.Components.Component
{

    /// <summary>The root constructor initalization for the <see cref="MotionComponent"/>.</summary>
    /// <param name="nomen">The details.</param>
    protected MotionComponent(Nomen nomen) : base(nomen)
    {
    }

    /// <summary>The root constructor initalization for the <see cref="MotionComponent"/>.</summary>
    /// <param name="reader">The reader.</param>
    protected MotionComponent(IReader reader) : base(reader)
    {
    }

    /// <summary>
    /// Every motion and group stamps this short form of the component's instance id into Data.ID.
    /// </summary>
    internal string ShortInstanceId => ZentanorId.Short(InstanceId);

    /// <summary>Writes the given status text to the component's title plate label.</summary>
    /// <param name="text">The status text. An empty or null string clears the label.</param>
    internal void SetIssueNotice(string? text)
    {
        // A null argument clears the label, the same as an empty string.
        Label = text ?? "";
    }

}
