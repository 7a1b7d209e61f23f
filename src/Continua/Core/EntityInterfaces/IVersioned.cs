/*
 * Settable integer version, generic over a reference type T.
 */
using System;

namespace Continua.Core.EntityInterfaces
{
	public interface IVersioned<T> where T : class
    {
		int Version { get; set; }
	}
}
