/*
 * Remembers, for each project id, the Forma id last stored for each Rhino object Guid. It uses
 * concurrent dictionaries so lookups and stores can run on several threads. A later store for the
 * same project and Guid overwrites the earlier one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace FormaRhino;

internal class FormaUrnLookup
{
  private readonly ConcurrentDictionary<string, ConcurrentDictionary<Guid, string>> PreviousUrnMap =
    new ConcurrentDictionary<string, ConcurrentDictionary<Guid, string>>();
  public bool GetPreviousUrn(string projectId, Guid rhinoId, out string formaId)
  {
    formaId = null;
    // Returns false with formaId null when either the project or the Guid is unknown.
    if (PreviousUrnMap.TryGetValue(projectId, out var rhinoToUrns) && rhinoToUrns.TryGetValue(rhinoId, out formaId))
    {
      return true;
    }

    return false;
  }

  public void StorePreviousUrn(string projectId, Guid rhinoId, string formaId)
  {
    if (!PreviousUrnMap.TryGetValue(projectId, out var rhinoToUrn))
    {
      // Two threads racing here get the same map, so no entries are lost.
      rhinoToUrn = PreviousUrnMap.GetOrAdd(projectId, new ConcurrentDictionary<Guid, string>());
    }

    rhinoToUrn[rhinoId] = formaId;
  }

  public HashSet<Guid> GetRhinoIds(string projId)
  {
    if (!PreviousUrnMap.TryGetValue(projId, out var rhinoToUrn))
      return new HashSet<Guid>();
    // Returns a new set, so later stores don't change what the caller holds.
    return rhinoToUrn.Keys.ToHashSet();
  }
}
