// Stand-in for the maker's user-and-organisation centre (Sylavex.CommonService): its organisation tables.
using Volo.Abp.Domain.Entities;

namespace Sylavex.CommonService.Organizations
{
    /// <summary>An organisation of the centre; CascadeId is the path of ids from the root, like ".0.3.1.".</summary>
    public class Organization : AggregateRoot<Guid>
    {
        public string CascadeId { get; set; }
        public string Name { get; set; }
        /// <summary>The number of the project or section the organisation stands for.</summary>
        public string Code { get; set; }
        public Guid? ParentId { get; set; }
    }
}

namespace Sylavex.CommonService.Users
{
    /// <summary>A user's membership of an organisation (keyed by both ids).</summary>
    public class UserOrganization : Entity
    {
        public Guid UserId { get; set; }
        public Guid OrganizationId { get; set; }
    }
}

namespace Sylavex.CommonService.UserAndOrgs
{
    /// <summary>The centre's answer to a pushed project: the cascade id of its organisation.</summary>
    public class SetProjectCascadedIdEto
    {
        public string ProjectNumber { get; set; }
        public string CascadeId { get; set; }
    }

    /// <summary>The centre's answer to a pushed section: the cascade id of its organisation.</summary>
    public class SetSectionCascadedIdEto
    {
        public string SectionNumber { get; set; }
        public string CascadeId { get; set; }
    }
}
