namespace PriroTec.ProfileSync.Publishing;

/// <summary>One deployed variant of a skill: which audience's references it carries, under which folder.</summary>
public sealed record SkillVariant(string Name, string? Audience, string Dir);
