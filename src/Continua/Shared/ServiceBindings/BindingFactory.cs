using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security.Tokens;
using Continua.Shared.Configuration;
using Continua.Shared.Logging;

namespace Continua.Shared.ServiceBindings
{
	public class BindingFactory
	{
		private const int _maxBufferSize = 919430499;
		private readonly static TimeSpan _timeout = new TimeSpan(0, 5, 0);
     
		public static NetTcpBinding CreateNetTcpBinding(TimeSpan? openTimeout = null, TimeSpan? sendTimeout = null)
		{
			// Runs on every call, so app setting changes apply only to bindings created after the
			// change, and the global protocol is set again each time.
			SetUpSecurityProtocol();
			NetTcpBinding netTcpBinding = new NetTcpBinding(SecurityMode.TransportWithMessageCredential);
			netTcpBinding.Security.Transport.ClientCredentialType = TcpClientCredentialType.Certificate;
			netTcpBinding.Security.Transport.ProtectionLevel = ProtectionLevel.EncryptAndSign;
			netTcpBinding.Security.Message.ClientCredentialType = MessageCredentialType.UserName;
			netTcpBinding.MaxBufferPoolSize = _maxBufferSize;
			netTcpBinding.MaxBufferSize = _maxBufferSize;
			netTcpBinding.MaxReceivedMessageSize = _maxBufferSize;
			netTcpBinding.ReaderQuotas.MaxStringContentLength = _maxBufferSize;
			netTcpBinding.ReaderQuotas.MaxArrayLength = _maxBufferSize;
			netTcpBinding.ReaderQuotas.MaxBytesPerRead = _maxBufferSize;
			netTcpBinding.ReaderQuotas.MaxNameTableCharCount = _maxBufferSize;
			netTcpBinding.ReaderQuotas.MaxDepth = _maxBufferSize;

			if (sendTimeout != null)
			{
				netTcpBinding.SendTimeout = sendTimeout.Value;
			}
			else
			{
				netTcpBinding.SendTimeout = _timeout;
			}
			netTcpBinding.MaxConnections = 200;
			netTcpBinding.ListenBacklog = 200;

			// When null, the binding keeps WCF's default open timeout. Send time falls back to the
			// class's five-minute value instead.
			if (openTimeout != null)
			{
				netTcpBinding.OpenTimeout = openTimeout.Value;
			}

			return netTcpBinding;
		}

		/// <summary>
		/// https://support.microsoft.com/en-us/help/3140245/update-to-enable-tls-1-1-and-tls-1-2-as-default-secure-protocols-in-wi
		/// https://msdn.microsoft.com/en-us/library/bb409365(v=vs.110).aspx
		/// </summary>
		private static void SetUpSecurityProtocol()
		{
			string securityProtocol = ConfigurationManager.AppSettings["Continua.Service.SecurityProtocolType"];

			if (!string.IsNullOrWhiteSpace(securityProtocol))
			{
				string[] splitted = securityProtocol.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
				AllSslProtocols rslt;
				// Stays at -1 until at least one name parses, so a setting made only of invalid
				// names leaves ServicePointManager.SecurityProtocol untouched rather than forcing
				// it to None.
				int userSetValue = -1;
				foreach (string value in splitted)
				{
					string pValue = value.Trim();
					if (!string.IsNullOrWhiteSpace(pValue))
					{
						// Enum.TryParse also accepts numeric text and is case-sensitive here, so
						// only exact member names or numbers are combined.
						if (Enum.TryParse(pValue, out rslt))
						{
							if (userSetValue < 0)
							{
								userSetValue = 0;
							}
							// Names are OR-ed together, so "Tls11|Tls12" gives 768 | 3072 = 3840.
							// The result is cast straight to SecurityProtocolType, so the enum
							// values must stay bit-identical to it.
							userSetValue |= (int)rslt;
						}
						else
						{
							Log.Write.Warning("Service Binding", "The app setting Continua.Service.SecurityProtocolType '{0}' contains invalid values. The value '{1}' will be ignored. Valid values are {2}.", securityProtocol, pValue, string.Join("|", Enum.GetNames(typeof(AllSslProtocols))));
						}
					}
				}
				if (userSetValue > -1)
				{
					// This is a process-wide setting, so every later outbound TLS connection in
					// the process uses it, not just this binding.
					ServicePointManager.SecurityProtocol = (SecurityProtocolType)userSetValue;
				}
			}
		}

		/// <summary>
		/// The flag overrides the 'Default' flag.
		/// </summary>
		[Flags]
		public enum AllSslProtocols
		{
			//
			// Summary:
			//     Use no security protocol. This field indicates that a security protocol is not
			//     set.
			None = 0,
			//
			// Summary:
			//     Use the Secure Socket Layer (SSL) 2.0 security protocol.
			Ssl2 = 12,
			//
			// Summary:
			//     Use the Secure Socket Layer (SSL) 3.0 security protocol.
			Ssl3 = 48,
			//
			// Summary:
			//     Use the Transport Layer Security (TLS) 1.0 security protocol.
			Tls = 192,
			//
			// Summary:
			//     Use the Transport Layer Security (TLS) 1.1 security protocol.
			Tls11 = 768,
			/// <summary>
			/// Use the Transport Layer Security (TLS) 1.2 security protocol.
			/// </summary>
			Tls12 = 0xC00,
			//
			// Summary:
			//     Use the Secure Socket Layer (SSL) 3.0 or Transport Layer Security (TLS) 1.0 security
			//     protocols. This value is a combination of the System.Net.SecurityProtocolType.Ssl3
			//     and System.Net.SecurityProtocolType.Tls values.
			Default = 240,
		}

		public static NetNamedPipeBinding CreateNetNamedPipeBinding(TransferMode transferMode)
		{
			return new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)
			{
				TransferMode = transferMode,
				MaxReceivedMessageSize = transferMode == TransferMode.Buffered ? _maxBufferSize : long.MaxValue,
				Security = { Transport = { ProtectionLevel = ProtectionLevel.None } },
				MaxBufferPoolSize = _maxBufferSize,
				MaxBufferSize = _maxBufferSize,
				ReaderQuotas = { MaxStringContentLength = _maxBufferSize, MaxArrayLength=_maxBufferSize, MaxBytesPerRead=_maxBufferSize, MaxNameTableCharCount= _maxBufferSize, MaxDepth=_maxBufferSize },
				ReceiveTimeout = _timeout,
				SendTimeout = _timeout,
				MaxConnections = 200
			};
		}

		/// <summary>
		/// Returns a custom binding based on the given binding with the max clock skew taken from the app config,
		/// or null when no skew of at least one minute is configured.
		/// </summary>
		public static CustomBinding GetCustomBindingUpdatedWithMaxSkewSetting(NetTcpBinding binding)
		{
			CustomBinding updatedBinding = null;
			int maxSkew = AppConfig.MaxAgentServerClockSkewInMinutes;
			// Zero or negative disables the override. Callers get null and must keep using the
			// original binding.
			if (maxSkew < 1)
			{
				return updatedBinding;
			}
			//Have to call, this is how they access the bindingElements, why is this an internal call?
			binding.CreateBindingElements();

			updatedBinding = new CustomBinding(binding);
			//Line whom asigns the MaxClockSkew
			SecurityBindingElement securityBindingElement = updatedBinding.Elements.Find<SecurityBindingElement>();
			if (securityBindingElement == null)
			{
				// Returns the copy without any skew change when the binding has no
				// security element.
				return updatedBinding;
			}
			securityBindingElement.LocalClientSettings.MaxClockSkew = TimeSpan.FromMinutes(maxSkew);
			securityBindingElement.LocalServiceSettings.MaxClockSkew = TimeSpan.FromMinutes(maxSkew);
				
			//This is here because Token Vendor make the same call.
			SecurityTokenParameters protectionTokenParameters = securityBindingElement is SymmetricSecurityBindingElement
				? ((SymmetricSecurityBindingElement) securityBindingElement).ProtectionTokenParameters
				: securityBindingElement.EndpointSupportingTokenParameters.Endorsing.FirstOrDefault(p => p is SecureConversationSecurityTokenParameters);
			SecurityBindingElement bootstrapSecurityBindingElement = ((SecureConversationSecurityTokenParameters) protectionTokenParameters)?.BootstrapSecurityBindingElement;
			if (bootstrapSecurityBindingElement == null)
			{
				return updatedBinding;
			}

			// Clock skew is checked again during the bootstrap exchange, so raising it only on the
			// outer element would still reject skewed clocks.
			bootstrapSecurityBindingElement.LocalClientSettings.MaxClockSkew = TimeSpan.FromMinutes(maxSkew);
			bootstrapSecurityBindingElement.LocalServiceSettings.MaxClockSkew = TimeSpan.FromMinutes(maxSkew);
			return updatedBinding;
		}
	}
}
