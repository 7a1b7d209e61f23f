/*
 * Extends the entity contract with a settable name string.
 */
namespace Continua.Core.EntityInterfaces
{
	public interface INamedEntity : IEntity
    {
		string Name { get; set; }
	}
}
