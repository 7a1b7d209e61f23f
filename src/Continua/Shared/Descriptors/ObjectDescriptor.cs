/*
 * Abstract base that adds nothing to Descriptor beyond marking object-like descriptors through
 * IObjectDescriptor.
 */
namespace Continua.Shared.Descriptors
{
    public abstract class ObjectDescriptor : Descriptor, IObjectDescriptor
    {
    }
}
