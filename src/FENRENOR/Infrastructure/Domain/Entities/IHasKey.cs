/*
 * An entity that exposes a settable identifier of key type TKey.
 */
namespace FENRENOR.Infrastructure.Domain.Entities;

public interface IHasKey<TKey>
{
    TKey Id { get; set; }
}
