using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;

namespace Continua.Shared.WCF.Client;

public class ContinuaClientMessageInspector :
    IClientMessageInspector
{
    private readonly string _userName;

    public ContinuaClientMessageInspector(string userName)
    {
        _userName = userName;
    }

    public void AfterReceiveReply(ref Message reply, object correlationState)
    {
    }

    public object BeforeSendRequest(ref Message request, IClientChannel channel)
    {
        // Use the existing message to create a new message copy that can be modified.
        // The original request message cannot be modified because it is sent to the
        // service for processing.
        var buffer = request.CreateBufferedCopy(int.MaxValue);
        request = buffer.CreateMessage();

        // The user name travels as a string-typed SOAP header on each outgoing request.
        var header = new MessageHeader<string>(_userName);
        // Receivers must look up the header by exactly this name and namespace.
        var untyped = header.GetUntypedHeader("ContinuaUser", "ns");
        request.Headers.Add(untyped);

        // No correlation state is needed because AfterReceiveReply does nothing.
        return null;
    }
}
