/*
 * Securables link upward through ParentSecurable and report their kind (project, configuration or
 * root) and name.
 */
using System;

namespace Continua.Core.EntityInterfaces
{
	public enum SecurableType
    {
		Project,
		Configuration,
		Root
	}
    public interface ISecurable
    {
		Guid Id { get; }
		ISecurable ParentSecurable { get; }
		SecurableType GetSecurableType();
		string GetSecurableName();
    }
}
