using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Static;
using System.Collections.Concurrent;

namespace ZENTANOR.Core.Classes;

public static class RobotFamily
{
    /// <summary>
    /// The controller family of <paramref name="robot"/>: the part of <see cref="IRobotProperties.Instance"/> before
    /// the first dot, or, without an instance, the last component of the kinematics solver's namespace. Empty for a
    /// robot without either.
    /// </summary>
    public static string Of(IRobotProperties? robot)
    {
        if (robot == null)
        {
            return string.Empty;
        }

        var instance = robot.Instance ?? string.Empty;
        if (instance.Length > 0)
        {
            var dot = instance.IndexOf('.');
            return dot > 0 ? instance[..dot] : instance;
        }

        var ns = robot.KinematicsSolver?.GetType().Namespace;
        if (string.IsNullOrEmpty(ns))
        {
            return string.Empty;
        }

        var lastDot = ns.LastIndexOf('.');
        return lastDot < 0 ? ns : ns[(lastDot + 1)..];
    }

    /// <summary>True when <paramref name="robot"/>'s family starts with <paramref name="family"/>, ignoring case.</summary>
    public static bool Is(IRobotProperties? robot, string family)
    {
        // Prefix match, so "K" matches any family starting with K. An empty family never matches.
        return !string.IsNullOrEmpty(family) && Of(robot).StartsWith(family, StringComparison.OrdinalIgnoreCase);
    }
}

public class Robot : IGeneric
{
    public string ID { get; set; } = string.Empty;
    public MetaData Data { get; set; } = new();
    public RobotState State = new();
    public ConcurrentDictionary<string, Variable> VariableDirectory = new();

    public IRobotDriver? Driver { get; private set; }
    public IRobotProperties? Properties { get; set; }

    public string Name { get; set; }

    public Robot(IRobotProperties properties, IRobotDriver driver, string name = "")
    {
        Properties = properties;
        // Replaces a null on the passed properties object itself, so the caller's instance changes
        // too.
        if (properties.ExternalAxes == null)
        {
            properties.ExternalAxes = Array.Empty<ExternalAxis>();
        }

        // An empty name gets the short name plus a random ID.
        Name = name == "" ? properties.ShortName + " " + RandomID.GetRandomID() : name;
        State.Data["Driver"] = driver.Name;
        Driver = driver;
        // The driver holds a back-reference to this robot.
        driver.Robot = this;
    }

    /// <summary>
    /// Driver and Properties stay null with this constructor.
    /// </summary>
    public Robot()
    {
        Name = "Generic Robot";
    }

    /// <summary>
    /// After this, Driver and Properties are null.
    /// </summary>
    public void Dispose()
    {
        Driver = null;
        Properties = null;
    }

}
