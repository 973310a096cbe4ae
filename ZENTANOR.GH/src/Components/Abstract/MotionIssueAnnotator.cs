/*
 * Keeps the latest motion issue summaries published by each owner and shows them as Message badges
 * on the motion components of that owner's Grasshopper document. Publish, MarkStale and
 * RemoveOwner change the snapshots under one shared lock, then ask for a repaint. Repaint requests
 * are merged into one UI-thread call to ReconcileBadges. That call builds the wanted text for each
 * component and clears badges it set earlier that are no longer wanted. It then writes only the
 * changed text and redraws the canvas only when some Message changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.GH.Static;
using Rhino;
namespace ZENTANOR.GH.Components.Abstract ;
internal static class MotionIssueAnnotator {
	private sealed class OwnerSnapshot {
		public int SolveGeneration;
		public IReadOnlyDictionary<string, MotionIssueSummary> Summaries;
		public int BranchCount;
		public bool Stale;
		/// <summary>
		/// The weak reference keeps a snapshot from holding a closed document in memory.
		/// </summary>
		public WeakReference<GH_Document> Document;
		public string OwnerNickName = String.Empty;
	}
	/// <summary>
	/// Records the text this class wrote, so that later it clears or skips only a Message that it
	/// set itself.
	/// </summary>
	private sealed class AppliedBadge {
		public WeakReference<GH_Component> Component;
		public string Text = String.Empty;
	}
	private static readonly Object gate = new();
	private static readonly Dictionary<Guid, OwnerSnapshot> snapshots = [];
	private static readonly Dictionary<Guid, AppliedBadge> applied = [];
	private static readonly String motionsNamespace = typeof(Components.Motions.PTP).Namespace;
	private static Boolean repaintQueued;
	internal static void Publish(Core owner, Int32 solveGeneration,
		MotionIssueCollector collector) {
		GH_Document document = owner.OnPingDocument() ?? owner.currentGHDocument;
		lock (gate) {
			// Publishes from older solves are dropped, but an equal generation replaces the
			// snapshot: with 5 stored, generation 4 returns and generation 5 overwrites.
			if (snapshots.TryGetValue(owner.InstanceGuid, out OwnerSnapshot existing)
				&& existing.SolveGeneration > solveGeneration) {
				return;
			}
			snapshots[owner.InstanceGuid] = new OwnerSnapshot {
				SolveGeneration = solveGeneration,
				Summaries = collector.Summaries,
				BranchCount = collector.ResultsAdded,
				OwnerNickName = owner.NickName,
				Stale = false,
				Document = new WeakReference<GH_Document>(document)
			};
		}
		QueueRepaint();
	}
	internal static void MarkStale(Core owner) {
		lock (gate) {
			// Only the first change to stale queues a repaint, so repeated calls cost nothing.
			if (!snapshots.TryGetValue(owner.InstanceGuid, out OwnerSnapshot snapshot)
				|| snapshot.Stale) {
				return;
			}
			snapshot.Stale = true;
		}
		QueueRepaint();
	}
	internal static void RemoveOwner(Core owner) {
		lock (gate) {
			if (!snapshots.Remove(owner.InstanceGuid)) {
				return;
			}
		}
		QueueRepaint();
	}
	private static void QueueRepaint() {
		lock (gate) {
			// The flag is cleared at the start of ReconcileBadges under the lock, so a change made
			// during a reconcile queues one more pass rather than being lost.
			if (repaintQueued) {
				return;
			}
			repaintQueued = true;
		}
		RhinoApp.InvokeOnUiThread(Repaint);
	}
	private static void Repaint() {
		try {
			ReconcileBadges();
		} catch (Exception ex) {
			Logging.WriteLine("Motion issue repaint error: " + ex.Message);
		}
	}
	private static void ReconcileBadges() {
		List<OwnerSnapshot> snapshotList;
		lock (gate) {
			repaintQueued = false;
			snapshotList = [.. snapshots.Values];
		}
		Dictionary<Guid, String> desired = [];
		Dictionary<Guid, GH_Component> components = [];
		Dictionary<GH_Document, Dictionary<String, List<GH_Component>>>
			mapCache = [];
		// This count includes snapshots with no summaries, so two owners prefix nicknames even
		// when only one has issues.
		Boolean multipleOwners = snapshotList.Count > 1;
		foreach (OwnerSnapshot snapshot in snapshotList) {
			// Snapshots with no issues or with a collected document add no badge, so their old
			// badges are cleared below.
			if (snapshot.Summaries.Count == 0
				|| !snapshot.Document.TryGetTarget(out GH_Document document)
				|| document is null) {
				continue;
			}
			if (!mapCache.TryGetValue(document, out Dictionary<String,
				List<GH_Component>> byShortId)) {
				byShortId = MapMotionComponents(document);
				mapCache[document] = byShortId;
			}
			foreach (KeyValuePair<String, MotionIssueSummary> pair in snapshot
				.Summaries) {
				if (!byShortId.TryGetValue(pair.Key, out List<GH_Component>
					targets)) {
					continue;
				}
				String desiredText = MotionIssueFormat.Describe(pair.Value, snapshot.BranchCount);
				if (snapshot.Stale) {
					desiredText += " · server offline";
				}
				if (multipleOwners) {
					desiredText = snapshot.OwnerNickName + ": " + desiredText;
				}
				foreach (GH_Component component in targets) {
					components[component.InstanceGuid] = component;
					if (desired.TryGetValue(component.InstanceGuid, out String
						existingText)) {
						// When several snapshots hit one component, their lines are joined with
						// newlines, and text that is already present is not added again.
						if (!existingText.Contains(desiredText)) {
							desired[component.InstanceGuid] = existingText + "\n"
								+ desiredText;
						}
					} else {
						desired[component.InstanceGuid] = desiredText;
					}
				}
			}
		}
		Boolean expired = false;
		List<Guid> appliedIds;
		lock (gate) {
			appliedIds = [.. applied.Keys];
		}
		foreach (Guid id in appliedIds) {
			if (desired.ContainsKey(id)) {
				continue;
			}
			AppliedBadge badge;
			lock (gate) {
				if (!applied.TryGetValue(id, out badge)) {
					continue;
				}
				applied.Remove(id);
			}
			// The Message is cleared only if it still equals the applied text, so text written by
			// others is kept.
			if (badge.Component.TryGetTarget(out GH_Component component)
				&& component is not null
				&& String.Equals(component.Message, badge.Text,
					StringComparison.Ordinal)) {
				component.Message = String.Empty;
				expired = true;
			}
		}
		foreach (KeyValuePair<Guid, String> pair in desired) {
			GH_Component component = components[pair.Key];
			Boolean unchanged;
			lock (gate) {
				// A badge is rewritten if the recorded text differs or if the live Message was
				// changed elsewhere.
				unchanged = applied.TryGetValue(pair.Key, out AppliedBadge cur)
					&& String.Equals(cur.Text, pair.Value, StringComparison.Ordinal)
					&& String.Equals(component.Message, pair.Value,
						StringComparison.Ordinal);
				if (!unchanged) {
					applied[pair.Key] = new AppliedBadge {
						Component = new WeakReference<GH_Component>(component),
						Text = pair.Value
					};
				}
			}
			if (!unchanged) {
				component.Message = pair.Value;
				expired = true;
			}
		}
		if (expired) {
			Instances.ActiveCanvas?.Invalidate();
		}
	}
	private static Dictionary<String, List<GH_Component>> MapMotionComponents(
		GH_Document document) {
		Dictionary<String, List<GH_Component>> byShortId = new(StringComparer
			.Ordinal);
		foreach (IGH_DocumentObject obj in document.Objects) {
			// Only components whose class shares PTP's namespace count as motion components.
			// Several can map to one short id, so each id holds a list.
			if (obj is not GH_Component component
				|| component.GetType().Namespace != motionsNamespace) {
				continue;
			}
			String id = ZentanorId.Short(component.InstanceGuid);
			if (!byShortId.TryGetValue(id, out List<GH_Component> targets)) {
				targets = new List<GH_Component>(1);
				byShortId[id] = targets;
			}
			targets.Add(component);
		}
		return byShortId;
	}
}
