/*
 * Base classes for EF Core entities keyed by TKey. ReadOnlyEntityBase carries only the Id, and
 * EntityBase adds a soft-delete flag and audit timestamps, with IsDeleted indexed. Mapster's
 * destination-side AdaptIgnore keeps mappings from overwriting these fields.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Mapster;
using Microsoft.EntityFrameworkCore;
using FENRENOR.Infrastructure.Domain.Events;

namespace FENRENOR.Infrastructure.Domain.Entities
{
    [Index(nameof(IsDeleted))]
    public abstract class EntityBase<TKey> : ReadOnlyEntityBase<TKey>
    {
        [DefaultValue(false)][AdaptIgnore(MemberSide.Destination)] public bool IsDeleted { get; set; }

        [AdaptIgnore(MemberSide.Destination)][Required] public DateTime CreatedDateTime { get; set; }

        [AdaptIgnore(MemberSide.Destination)] public DateTime? DeletedDateTime { get; set; }
        [AdaptIgnore(MemberSide.Destination)] public DateTime? UpdatedDateTime { get; set; }
    }
    public abstract class ReadOnlyEntityBase<TKey> : IHasKey<TKey>
    {
        public TKey Id { get; set; }
    }
}
