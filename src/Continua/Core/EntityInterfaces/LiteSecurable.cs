using System;

namespace Continua.Core.EntityInterfaces
{
	/// <summary>
	/// A securable known only by its id and type, for permission checks on an entity that is not
	/// loaded; it has no parent and no name.
	/// </summary>
	public class LiteSecurable : ISecurable
	{
		private readonly SecurableType _securableType;

		public LiteSecurable(Guid id, SecurableType securableType)
		{
			Id = id;
			_securableType = securableType;
		}

		public Guid Id { get; }

		public ISecurable ParentSecurable => null;

		public SecurableType GetSecurableType()
		{
			return _securableType;
		}

		public string GetSecurableName()
		{
			return null;
		}
	}
}
