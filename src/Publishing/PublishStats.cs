/*
 * Holds publish result counters as public mutable fields, each starting at zero.
 */
namespace PriroTec.ProfileSync.Publishing;

// --- yayinlama sonuc sayaçlari ---
public sealed class PublishStats
{
    public int Roles, ArchivedRoles, Groups, PrunedGroups, Shards, Skills, Pruned, PrunedSkills, Profiles, ArchivedProfiles, Templates, Tags;
}
