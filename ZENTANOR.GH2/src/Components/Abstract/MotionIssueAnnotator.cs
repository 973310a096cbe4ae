/*
 * Gathers motion-issue summaries from each owner under one lock and, on the Rhino UI thread, turns
 * them into issue notices on the matching motion components. Publish, MarkStale and RemoveOwner
 * change the shared snapshot table, then call QueueRepaint; the repaintQueued flag keeps at most
 * one Repaint pending. ReconcileBadges copies the snapshots, builds the wanted text per component,
 * clears notices no longer wanted and sets only those whose text changed, recording each in the
 * applied table. Documents and components are held through weak references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper2.Doc;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.GH2.Components.Motions;
using ZENTANOR.GH2.Static;
using Rhino;

namespace ZENTANOR.GH2.Components.Abstract;

/// <summary>
/// Reconciles motion-issue summaries from any number of server-backed owners into the
/// canonical motion badges. At most one rendering pass is queued; snapshots from older solves are ignored.
/// </summary>
internal static class MotionIssueAnnotator
{
  /// <summary>
  /// Guards snapshots, applied and repaintQueued; component notices are changed outside it.
  /// </summary>
  private static readonly object gate = new();
  private static readonly Dictionary<Guid, OwnerSnapshot> snapshots = new();
  private static readonly Dictionary<Guid, AppliedBadge> applied = new();
  private static bool repaintQueued;

  internal static void Publish(Core owner, int solveGeneration, MotionIssueCollector collector)
  {
    Document? document = owner.Document;
    if (document is null)
    {
      return;
    }

    lock (gate)
    {
      // Only a strictly newer stored generation wins: stored 5 with incoming 4 is dropped, while
      // incoming 5 replaces the stored snapshot.
      if (snapshots.TryGetValue(owner.InstanceId, out OwnerSnapshot? current)
        && current.SolveGeneration > solveGeneration)
      {
        return;
      }

      snapshots[owner.InstanceId] = new OwnerSnapshot
      {
        SolveGeneration = solveGeneration,
        Summaries = collector.Summaries,
        BranchCount = collector.ResultsAdded,
        OwnerNickName = owner.Nomen.Name,
        Stale = false,
        Document = new WeakReference<Document>(document),
      };
    }

    QueueRepaint();
  }

  internal static void MarkStale(Core owner)
  {
    lock (gate)
    {
      // An unknown owner or one already stale changes nothing, so no repaint is queued.
      if (!snapshots.TryGetValue(owner.InstanceId, out OwnerSnapshot? current) || current.Stale)
      {
        return;
      }

      current.Stale = true;
    }

    QueueRepaint();
  }

  internal static void RemoveOwner(Core owner)
  {
    lock (gate)
    {
      if (!snapshots.Remove(owner.InstanceId))
      {
        return;
      }
    }

    QueueRepaint();
  }

  private static void QueueRepaint()
  {
    lock (gate)
    {
      // The flag is cleared when ReconcileBadges copies the snapshots, so a change after that copy
      // queues a fresh pass.
      if (repaintQueued)
      {
        return;
      }
      repaintQueued = true;
    }

    // Called outside the lock; Repaint runs later on the UI thread.
    RhinoApp.InvokeOnUiThread(new System.Action(Repaint));
  }

  private static void Repaint()
  {
    try
    {
      ReconcileBadges();
    }
    catch (Exception ex)
    {
      // Failures are logged and swallowed; repaintQueued was already reset, so later changes can
      // still queue passes.
      Logging.WriteLine("Motion issue repaint error: " + ex.Message, "");
    }
  }

  private static void ReconcileBadges()
  {
    List<OwnerSnapshot> current;
    lock (gate)
    {
      repaintQueued = false;
      current = new List<OwnerSnapshot>(snapshots.Values);
    }

    Dictionary<Guid, string> desired = new();
    Dictionary<Guid, MotionComponent> components = new();
    Dictionary<Document, Dictionary<string, List<MotionComponent>>> mapsByDocument = new();
    // Counts every snapshot, including ones with no summaries, so a second owner with no issues
    // still adds name prefixes.
    bool multipleOwners = current.Count > 1;

    foreach (OwnerSnapshot snapshot in current)
    {
      if (snapshot.Summaries.Count == 0)
      {
        continue;
      }

      if (!snapshot.Document.TryGetTarget(out Document? document)
        || document is null)
      {
        continue;
      }

      // Components are mapped once per document per pass and shared by all owners in that
      // document.
      if (!mapsByDocument.TryGetValue(document, out Dictionary<string, List<MotionComponent>>? byMotionId))
      {
        byMotionId = MapMotionComponents(document);
        mapsByDocument[document] = byMotionId;
      }

      foreach (KeyValuePair<string, MotionIssueSummary> entry in snapshot.Summaries)
      {
        if (!byMotionId.TryGetValue(entry.Key, out List<MotionComponent>? matchingComponents))
        {
          continue;
        }

        // For owner A with a stale snapshot and two snapshots present, the text becomes "A:
        // <description> · server offline".
        string text = MotionIssueFormat.Describe(entry.Value, snapshot.BranchCount);
        if (snapshot.Stale)
        {
          text += " · server offline";
        }
        if (multipleOwners)
        {
          text = snapshot.OwnerNickName + ": " + text;
        }

        foreach (MotionComponent component in matchingComponents)
        {
          components[component.InstanceId] = component;
          if (desired.TryGetValue(component.InstanceId, out string? existing))
          {
            // A component matched by several owners gets their texts joined with " | "; text
            // already contained in the joined string is not added again.
            if (!existing.Contains(text))
            {
              desired[component.InstanceId] = existing + " | " + text;
            }
          }
          else
          {
            desired[component.InstanceId] = text;
          }
        }
      }
    }

    List<Guid> appliedIds;
    lock (gate)
    {
      appliedIds = new List<Guid>(applied.Keys);
    }

    // First pass: notices this class set earlier but no longer wanted are removed from the record.
    foreach (Guid id in appliedIds)
    {
      if (desired.ContainsKey(id))
      {
        continue;
      }

      AppliedBadge badge;
      lock (gate)
      {
        if (!applied.TryGetValue(id, out badge!))
        {
          continue;
        }
        applied.Remove(id);
      }

      // The notice is cleared only if the label still equals the recorded text; a label changed
      // since then is left alone.
      if (badge.Component.TryGetTarget(out MotionComponent? component)
        && component is not null
        && string.Equals(component.Label, badge.Text, StringComparison.Ordinal))
      {
        component.SetIssueNotice(null);
      }
    }

    foreach (KeyValuePair<Guid, string> entry in desired)
    {
      MotionComponent component = components[entry.Key];
      bool alreadyApplied;
      lock (gate)
      {
        // Skipped only when both the recorded text and the current label already equal the wanted
        // text; otherwise it is recorded and set again.
        alreadyApplied = applied.TryGetValue(entry.Key, out AppliedBadge? badge)
          && string.Equals(badge.Text, entry.Value, StringComparison.Ordinal)
          && string.Equals(component.Label, entry.Value, StringComparison.Ordinal);
        if (!alreadyApplied)
        {
          applied[entry.Key] = new AppliedBadge
          {
            Component = new WeakReference<MotionComponent>(component),
            Text = entry.Value,
          };
        }
      }

      if (!alreadyApplied)
      {
        component.SetIssueNotice(entry.Value);
      }
    }
  }

  private static Dictionary<string, List<MotionComponent>> MapMotionComponents(Document document)
  {
    Dictionary<string, List<MotionComponent>> result = new(StringComparer.Ordinal);
    foreach (IDocumentObject item in document.Objects.Forwards)
    {
      if (item is not MotionComponent component)
      {
        continue;
      }

      // Keyed by the short form of the instance id; several components can map to one key, hence
      // the list.
      string id = ZentanorId.Short(component.InstanceId);
      if (!result.TryGetValue(id, out List<MotionComponent>? matches))
      {
        matches = new List<MotionComponent>(1);
        result[id] = matches;
      }
      matches.Add(component);
    }
    return result;
  }

  private sealed class OwnerSnapshot
  {
    public int SolveGeneration;
    public IReadOnlyDictionary<string, MotionIssueSummary> Summaries = null!;
    public int BranchCount;
    public string OwnerNickName = string.Empty;
    public bool Stale;
    public WeakReference<Document> Document = null!;
  }

  private sealed class AppliedBadge
  {
    public WeakReference<MotionComponent> Component = null!;
    public string Text = string.Empty;
  }
}
