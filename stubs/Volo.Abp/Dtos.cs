// Stand-in for ABP's application DTO bases (Volo.Abp.Application.Dtos).
namespace Volo.Abp.Application.Dtos
{
    public interface IEntityDto
    {
    }

    public interface IEntityDto<TKey> : IEntityDto
    {
        TKey Id { get; set; }
    }

    public class EntityDto : IEntityDto
    {
    }

    public class EntityDto<TKey> : EntityDto, IEntityDto<TKey>
    {
        public TKey Id { get; set; }
    }

    public class CreationAuditedEntityDto<TKey> : EntityDto<TKey>
    {
        public DateTime CreationTime { get; set; }
        public Guid? CreatorId { get; set; }
    }

    public class AuditedEntityDto<TKey> : CreationAuditedEntityDto<TKey>
    {
        public DateTime? LastModificationTime { get; set; }
        public Guid? LastModifierId { get; set; }
    }

    public interface ILimitedResultRequest
    {
        int MaxResultCount { get; set; }
    }

    public interface IPagedResultRequest : ILimitedResultRequest
    {
        int SkipCount { get; set; }
    }

    public interface ISortedResultRequest
    {
        string Sorting { get; set; }
    }

    public class LimitedResultRequestDto : ILimitedResultRequest
    {
        /// <summary>
        /// MaxResultCount has no bounds check here; ABP's rejects values below 1 or above
        /// MaxMaxResultCount, 1000 by default.
        /// </summary>
        public virtual int MaxResultCount { get; set; } = 10;
    }

    public class PagedResultRequestDto : LimitedResultRequestDto, IPagedResultRequest
    {
        public virtual int SkipCount { get; set; }
    }

    public class PagedAndSortedResultRequestDto : PagedResultRequestDto, ISortedResultRequest
    {
        public virtual string Sorting { get; set; }
    }

    public class ListResultDto<T>
    {
        public IReadOnlyList<T> Items { get; set; } = new List<T>();

        public ListResultDto()
        {
        }

        public ListResultDto(IReadOnlyList<T> items)
        {
            Items = items;
        }
    }

    public class PagedResultDto<T> : ListResultDto<T>
    {
        public long TotalCount { get; set; }

        public PagedResultDto()
        {
        }

        public PagedResultDto(long totalCount, IReadOnlyList<T> items) : base(items)
        {
            TotalCount = totalCount;
        }
    }
}
