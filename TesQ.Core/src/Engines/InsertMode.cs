namespace TesQ.Core.Engines;

/// <summary>랩 편입 시 위치 정책.</summary>
public enum InsertMode { End, Next, Front }
