/// <summary>
/// Town project kinds: UnlockLand (default, 0) and ExpandBarn (1).
/// </summary>
public enum ProjectType { UnlockLand, ExpandBarn }
