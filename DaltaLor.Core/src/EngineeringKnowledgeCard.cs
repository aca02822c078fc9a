namespace DaltaLor.Core;

/// <summary>One complete searchable human-knowledge unit (not a topic split).</summary>
public sealed record EngineeringKnowledgeCard(string Id, string Title, string Keywords, string Text);
