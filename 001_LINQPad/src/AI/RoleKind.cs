namespace LINQPad.AI;

/// <summary>Who wrote a chat message.</summary>
public enum RoleKind { System, User, Assistant }
