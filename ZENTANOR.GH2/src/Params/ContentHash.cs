using System;
using System.Collections;
using System.Runtime.CompilerServices;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.GRPC.Converters;

namespace ZENTANOR.GH2.Params;

/// <summary>
/// A stable 32-bit hash over the actual content of a ZENTANOR object, so two components can
/// compare the inputs they hold without keeping a copy or serializing the protobuf on
/// every solve.
/// </summary>
internal static class ContentHash
{
    /// <summary>
    /// FNV-1a 32-bit offset basis, stored as a signed int so all arithmetic stays in int.
    /// </summary>
    private const int FnvOffset = unchecked((int)0x811C9DC5);
    private const int FnvPrime = 16777619;

    /// <summary>
    /// Keyed weakly on the object instance: a hash lives as long as its object and is never
    /// recomputed, so objects must not be mutated after they are first hashed.
    /// </summary>
    private static readonly ConditionalWeakTable<object, StrongBox<int>> cache = new();

    /// <summary>
    /// The content hash of a command's GRPC payload.
    /// </summary>
    /// <param name="command">The command to hash.</param>
    /// <returns>The 32-bit content hash.</returns>
    internal static int OfCommand(ICommand command) =>
        Cached(command, obj => OfMessage(ToGRPCConverter.ToGRPCTaskPayload((ICommand)obj)));

    /// <summary>
    /// The content hash of a <see cref="ZENTANOR.Core.Classes.Tool"/>, its renderable meshes
    /// included.
    /// </summary>
    /// <param name="tool">The tool to hash.</param>
    /// <returns>The 32-bit content hash.</returns>
    internal static int OfTool(ZENTANOR.Core.Classes.Tool tool) =>
        Cached(tool, obj => OfMessage(ToGRPCConverter.ToGRPC((ZENTANOR.Core.Classes.Tool)obj)));

    /// <summary>
    /// The content hash of a <see cref="PolyMesh"/>.
    /// </summary>
    /// <param name="mesh">The mesh to hash.</param>
    /// <returns>The 32-bit content hash.</returns>
    internal static int OfPolyMesh(PolyMesh mesh) =>
        Cached(mesh, obj => OfMessage(ToGRPCConverter.ToGRPC((PolyMesh)obj)));

    /// <summary>
    /// The content hash of a robot: its identity, definition, external axes, cell
    /// geometry, collision hulls and per-robot data.
    /// </summary>
    /// <param name="robot">The robot to hash.</param>
    /// <returns>The 32-bit content hash.</returns>
    internal static int OfRobot(IRobotProperties robot) =>
        Cached(robot, obj =>
        {
            // Instance and name come first, so two robots with identical geometry but different
            // identity still hash apart.
            var r = (IRobotProperties)obj;
            var hash = OfString(r.Instance);
            hash = Combine(hash, OfString(r.Name));
            // Only custom robots contribute their definition; other robots rely on instance and
            // name.
            if (r is ZENTANOR.Core.Classes.CustomRobotProperties custom)
                hash = Combine(hash, OfMessage(ToGRPCConverter.ToGRPC(custom)));
            // Each nullable part is skipped when absent rather than hashed as zero, so a missing
            // part and an empty one can still hash alike.
            if (r.ExternalAxes is not null)
                foreach (var axis in r.ExternalAxes)
                    hash = Combine(hash, OfMessage(ToGRPCConverter.ToGRPC(axis)));
            if (r.CellGeometry is not null)
                hash = Combine(hash, OfMessage(ToGRPCConverter.ToGRPC(r.CellGeometry)));
            if (r.CollisionGeometry is not null)
                foreach (var mesh in r.CollisionGeometry)
                    hash = Combine(hash, OfMessage(ToGRPCConverter.ToGRPC(mesh)));
            if (r.Data is not null)
                hash = Combine(hash, OfMessage(ToGRPCConverter.ToGRPC(r.Data)));
            return hash;
        });

    /// <summary>
    /// Null hashes as 0, distinct from the FNV offset that empty bytes or strings return.
    /// </summary>
    private static int Cached(object? instance, Func<object, int> compute)
    {
        if (instance is null)
            return 0;
        // Cheap path for an instance already hashed in an earlier solve.
        if (cache.TryGetValue(instance, out var cached))
            return cached.Value;
        int hash;
        // A failing conversion gives a fresh random hash, so the input always reads as changed
        // rather than falsely unchanged; that random value is then cached for the instance.
        try { hash = compute(instance); }
        // Never fail the component over the fingerprint; fall back to a random value.
        catch (Exception) { hash = Guid.NewGuid().GetHashCode(); }
        // GetValue rather than Add, so a concurrent solve that stored a value first wins instead
        // of throwing on a duplicate key.
        return cache.GetValue(instance, _ => new StrongBox<int>(hash)).Value;
    }

    /// <summary>
    /// 32-bit FNV-1a over the raw bytes.
    /// </summary>
    /// <param name="bytes">The bytes to hash.</param>
    /// <returns>The 32-bit content hash.</returns>
    internal static int OfBytes(byte[]? bytes)
    {
        // Empty input returns the offset basis, the same as the loop would after zero iterations.
        if (bytes is null || bytes.Length == 0)
            return FnvOffset;
        var hash = FnvOffset;
        foreach (var b in bytes)
            hash = unchecked((hash ^ b) * FnvPrime);
        return hash;
    }

    /// <summary>
    /// 32-bit FNV-1a over the serialized <paramref name="message"/>.
    /// </summary>
    /// <param name="message">The message to hash.</param>
    /// <returns>The 32-bit content hash.</returns>
    internal static int OfMessage(IMessage? message)
    {
        if (message is null)
            return 0;
        // This mutates the message in place, so it must only be given a message built for hashing,
        // as the converters here produce.
        NormalizeInstanceIds(message);
        // Hashing the serialized bytes relies on the same content serializing to the same bytes;
        // map fields could break this since their order is not fixed.
        return OfBytes(message.ToByteArray());
    }

    /// <summary>
    /// Clears the id of every <c>MetaData</c> message, so content that differs only in
    /// its instance identifiers hashes alike.
    /// </summary>
    /// <param name="message">The message to normalize.</param>
    private static void NormalizeInstanceIds(IMessage message)
    {
        // Matched by message name, so every message type named MetaData, in any package, is
        // cleared.
        if (message.Descriptor.Name == "MetaData")
        {
            var idField = message.Descriptor.FindFieldByName("id");
            if (idField is not null && idField.FieldType == FieldType.String)
                idField.Accessor.SetValue(message, "");
        }

        foreach (var field in message.Descriptor.Fields.InDeclarationOrder())
        {
            // Map entries and scalar fields are left alone; only nested messages are walked.
            if (field.IsMap || field.FieldType != FieldType.Message)
                continue;
            if (field.IsRepeated)
            {
                if (field.Accessor.GetValue(message) is IEnumerable values)
                    foreach (var value in values)
                        if (value is IMessage item)
                            NormalizeInstanceIds(item);
                continue;
            }
            if (field.Accessor.GetValue(message) is IMessage child)
                NormalizeInstanceIds(child);
        }
    }

    /// <summary>
    /// FNV-1a over the UTF-16 code units of <paramref name="text"/>. Stable for the
    /// same string, which <see cref="string.GetHashCode()"/> is not across runs.
    /// </summary>
    /// <param name="text">The text to hash.</param>
    /// <returns>The 32-bit content hash.</returns>
    internal static int OfString(string? text)
    {
        // Null and empty both hash to the offset basis.
        if (string.IsNullOrEmpty(text))
            return FnvOffset;
        var hash = FnvOffset;
        // Code units, not bytes, so "A" and a byte 0x41 in OfBytes hash alike.
        foreach (var c in text)
            hash = unchecked((hash ^ c) * FnvPrime);
        return hash;
    }

    /// <summary>
    /// Combines two hashes, preserving the order of the pair so swapped values
    /// do not collide.
    /// </summary>
    /// <param name="a">The first hash.</param>
    /// <param name="b">The second hash.</param>
    /// <returns>The combined hash.</returns>
    internal static int Combine(int a, int b) => unchecked(a * 31 + b);
}
