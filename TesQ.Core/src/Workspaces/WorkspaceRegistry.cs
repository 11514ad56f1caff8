/*
 * Lists the known workspaces and records the active one by Id.
 */
using System;
using System.Collections.Generic;

namespace TesQ.Core.Workspaces;

/// <summary>워크스페이스(프로필) 등록부. workspaces.json으로 영속화된다.</summary>
public class WorkspaceRegistry
{
    public List<WorkspaceInfo> Workspaces { get; set; } = new();
    public Guid ActiveWorkspaceId { get; set; }
}
